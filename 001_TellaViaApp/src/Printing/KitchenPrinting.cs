/*
 * Prints one invoice's kitchen tickets on this computer's printers and returns how many printed
 * plus a readable line for each failure. The kitchen settings' language, given the resolved
 * invoice print language, picks the ticket language. Tickets are built for this computer's default
 * printer id. Each ticket is matched against the printer table, must be active and thermal, and is
 * sent through the shared print queue. A ticket that cannot print adds a failure line and the loop
 * moves on.
 */
using TellaVia.App.Localization;
using TellaVia.Core.Api;
using TellaVia.Core.Printing;
using TellaVia.Core.Sales;

using Printer = TellaVia.Core.Data.Entities.Printer;

namespace TellaVia.App.Printing;

// Prints an invoice's kitchen tickets on this computer's thermal printers.

public static class KitchenPrinting
{
    /// <param name="localUuid">The local id of the invoice whose kitchen tickets are printed.</param>
    public static async Task<Result> PrintAsync(string localUuid)
    {
        if (string.IsNullOrEmpty(localUuid)) return Result.None;
        // With no default printer, 0 is passed instead.
        var thisMachine = PrinterRepository.Default()?.Id ?? 0L;

        var documentLanguage = InvoicePrintOptions.Resolve(InvoiceDocuments.Repository().Preferences()).Language;
        var kitchen = Core.Printing.KitchenSettings.Current();
        var language = kitchen.LanguageOr(documentLanguage);
        var tickets = KitchenTickets.ForInvoice(localUuid, thisMachine, language == "en");
        if (tickets.Count == 0) return Result.None; // nothing routed here — not a failure

        var printers = PrinterRepository.All().ToDictionary(p => p.Id);
        var failures = new List<string>();
        var printed = 0;

        // Tickets print one after another.
        foreach (var ticket in tickets)
        {
            var label = string.IsNullOrWhiteSpace(ticket.Section) ? L.Instance["kitchen.ticket_title"] : ticket.Section;

            // A ticket whose printer id is missing from the table, or whose printer is inactive,
            // becomes a failure line rather than stopping the remaining tickets.
            if (!printers.TryGetValue(ticket.PrinterId, out var printer) || !printer.IsActive)
            {
                failures.Add(L.Instance.T("kitchen.no_printer", ("section", label)));
                continue;
            }
            if (printer.Paper is not "58" and not "80")
            {
                // A kitchen ticket is only ever printed on a thermal printer.
                failures.Add(L.Instance.T("kitchen.not_thermal",
                    ("section", label), ("printer", printer.Name)));
                continue;
            }

            var outcome = await InvoicePrintQueue.SendKitchenAsync(localUuid, ticket, printer, language);

            if (outcome.Ok) printed++;
            else
            {
                // The outcome's localisation key is preferred over its raw error text; if both are
                // empty, the failure line is just the label and the printer name.
                var error = outcome.ErrorKey is { Length: > 0 } key ? L.Instance[key] : outcome.Error ?? "";
                failures.Add($"{label} — {printer.Name}" +
                             (error.Length > 0 ? $": {error}" : ""));
            }
        }

        // Only the first eight characters of the id are logged; Math.Min keeps a shorter id from
        // throwing.
        App.Diagnostics($"kitchen: invoice {localUuid[..Math.Min(8, localUuid.Length)]} tickets={tickets.Count} " +
                        $"printed={printed} failed={failures.Count}");
        return new Result(printed, failures);
    }

    public sealed record Result(int Printed, IReadOnlyList<string> Failures)
    {
        /// <summary>
        /// Shared empty result for an empty id or when no tickets come back.
        /// </summary>
        public static readonly Result None = new(0, Array.Empty<string>());
    }
}
