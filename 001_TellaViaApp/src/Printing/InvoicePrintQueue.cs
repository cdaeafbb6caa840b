using System.Printing;
using System.Text.Json;
using System.Windows.Controls;
using TellaVia.Core.Api;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Printing;
using TellaVia.Core.Sales;
using Printer = TellaVia.Core.Data.Entities.Printer;
namespace TellaVia.App.Printing;

/// <summary>
/// How ONE printer is handed its invoice or kitchen ticket.
/// </summary>
public static class InvoicePrintQueue
{
    /// <summary>
    /// Every invoice and kitchen job on this computer goes through this one queue.
    /// </summary>
    private static readonly PrintJobQueue Gate = new();

    public static bool IsPrinting => Gate.IsBusy;

    /// <summary>
    /// Prints one kitchen ticket through the shared print queue.
    /// </summary>
    public static async Task<PrintOutcome> SendKitchenAsync(string invoiceKey, KitchenTicket ticket,
        Printer printer, string language) =>
        await Gate.RunAsync($"kitchen:{invoiceKey}:{ticket.Section}", printer.Id, async () =>
        {
            try
            {
                // A failure is turned into a PrintOutcome instead of being thrown, so the kitchen
                // loop goes on to the next ticket.
                return await ReceiptPrinter.PrintViewAsync(printer, false, (_, _) =>
                {
                    var view = new Views.Receipt.KitchenTicketView();
                    view.Bind(ticket, language);
                    return view;
                });
            }
            catch (Exception ex)
            {
                App.Log("KitchenPrint", ex);
                return new PrintOutcome { Error = ex.Message };
            }
        });

    /// <summary>
    /// Prints an issued invoice on the given printer, recording the attempt and its result.
    /// </summary>
    public static async Task<PrintOutcome> SendAsync(IssuedDocument invoice,
        InvoicePrintEnvelope envelope, Printer printer, int copies, bool openDrawer = false)
    {
        var document = envelope.Document;
        // This check runs before anything is queued or recorded, so an invoice that is not ready
        // leaves no job row.
        if (!invoice.CanPrint) return new PrintOutcome { Error = "Invoice is not ready to print." };

        // A thermal document needs a 58/80mm printer, an A4 document an A4 one.
        PrintDocuments.Validate(document);
        var thermal = PrintDocuments.Text(document, "paper") == "thermal";
        // This mirrors the paper rule in InvoicePrintOptions.Printers. A caller that bypasses that
        // list is still refused here.
        if ((thermal && printer.Paper is not ("58" or "80")) || (!thermal && printer.Paper != "A4"))
        {
            return new PrintOutcome { Error = "The selected printer does not support this paper." };
        }

        var repository = InvoiceDocuments.Repository();
        // The job is keyed by the invoice's server key and the printer id.
        return await Gate.RunAsync(invoice.ServerKey, printer.Id, async () =>
        {
            var job = Guid.NewGuid().ToString("N");
            try
            {
                // Copies are clamped again here because callers may pass an unresolved count. The
                // clamped value is what gets recorded and printed.
                copies = Math.Clamp(copies, 1, 5);
                // The ATTEMPT is recorded before it happens. A job that dies mid-spool
                // otherwise leaves no trace.
                repository.RecordJob(job, invoice.ServerKey, envelope.TemplateType,
                    PrintDocuments.Text(document, "lang"), printer.Id, copies,
                    false, null, "sending");

                PrintOutcome outcome;
                if (thermal)
                {
                    // Each copy is its own submission; the drawer opens with the FIRST only.
                    outcome = new PrintOutcome { Ok = true };
                    for (var i = 0; i < copies; i++)
                    {
                        // The thermal model is rebuilt for each copy.
                        outcome = await ReceiptPrinter.PrintAsync(InvoiceDocuments.ThermalModel(document, printer),
                            printer, openDrawer && i == 0);
                        if (!outcome.Ok) break;
                    }
                }
                else
                {
                    using var server = new LocalPrintServer();
                    using var queue = server.GetPrintQueue(printer.SystemName ?? printer.Name);
                    // When the queue has no user or default ticket, an empty one is used.
                    var ticket = queue.UserPrintTicket ?? queue.DefaultPrintTicket ?? new PrintTicket();
                    // A4 portrait is set explicitly rather than inherited from the queue.
                    ticket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
                    ticket.PageOrientation = PageOrientation.Portrait;
                    ticket.CopyCount = copies;

                    var dialog = new PrintDialog { PrintQueue = queue, PrintTicket = ticket };
                    var paginator = ((System.Windows.Documents.IDocumentPaginatorSource)InvoiceFlow.Build(document))
                        .DocumentPaginator;
                    // A document built off-screen has no pages until they are computed.
                    paginator.ComputePageCount();
                    dialog.PrintDocument(paginator, $"TellaVia invoice {invoice.Number}");
                    // Success here means only that the spooler accepted the job. Driver errors
                    // surface as exceptions and are handled in the catch below.
                    outcome = new PrintOutcome { Ok = true };
                }

                // Failing to log the result never fails a job that has already printed.
                try { repository.RecordJob(job, invoice.ServerKey, envelope.TemplateType,
                    PrintDocuments.Text(document, "lang"), printer.Id, copies, outcome.Ok, outcome.Error); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    App.Log("PrintJobLog", ex);
                }
                return outcome;
            }
            catch (Exception ex)
            {
                App.Log("InvoicePrint", ex);
                // The failure is recorded under the same job id. Only IO and access errors from
                // logging are swallowed; others propagate.
                try { repository.RecordJob(job, invoice.ServerKey, envelope.TemplateType,
                    PrintDocuments.Text(document, "lang"), printer.Id, copies, false, ex.Message); }
                catch (Exception log) when (log is IOException or UnauthorizedAccessException)
                {
                    App.Log("PrintJobLog", log);
                }
                return new PrintOutcome { Error = ex.Message };
            }
        });
    }
}
