using System.Printing;
using TellaViaLabel = TellaVia.Core.Printing;

namespace TellaVia.App.Printing;

/// <summary>What happened, in a form a window can say.</summary>
public sealed class LabelOutcome
{
    public bool Ok { get; init; }
    /// <summary>An <see cref="TellaVia.App.Localization.L"/> key, or empty when
    /// <see cref="Detail"/> already carries the operator's words.</summary>
    public string ErrorKey { get; init; } = "";
    /// <summary>The driver's own message, when there is one.</summary>
    public string Detail { get; init; } = "";

    /// <summary>
    /// Good carries no key or detail.
    /// </summary>
    public static LabelOutcome Good() => new() { Ok = true };
    public static LabelOutcome Bad(string key, string detail = "") =>
        new() { Ok = false, ErrorKey = key, Detail = detail };
}

/// <summary>
/// Sends a label to the printer that has been BOUND to the label role on this machine.
/// </summary>
public static class LabelPrinter
{
    /// <summary>The <i>role</i> this screen routes through.</summary>
    public const string Role = "barcode";

    public static TellaVia.Core.Data.Entities.Printer? Target()
    {
        var id = TellaViaLabel.PrinterRepository.AssignedTo(Role);
        // A non-positive id means nothing is bound to the role, so the result is null.
        return id > 0 ? TellaViaLabel.PrinterRepository.All().FirstOrDefault(p => p.Id == id) : null;
    }

    /// <param name="font">The font family the label is drawn in.</param>
    public static LabelOutcome Print(TellaViaLabel.LabelSpec spec, LabelContent content, System.Windows.Media.FontFamily font)
    {
        // Code 128 modules are computed first, so a number that cannot be encoded fails before any
        // printer is looked up.
        var modules = TellaViaLabel.Code128.Modules(content.Number);
        if (modules?.Length is null or 0) return LabelOutcome.Bad("print.label_no_barcode");
        // This fails when the label is too narrow to hold this many modules.
        if (!spec.Scannable(modules.Length)) return LabelOutcome.Bad("print.label_too_narrow");

        var binding = Target();
        if (binding is null) return LabelOutcome.Bad("print.label_no_target");

        // A null name must never reach the print server.
        var systemName = string.IsNullOrWhiteSpace(binding.SystemName) ? binding.Name : binding.SystemName;
        if (string.IsNullOrWhiteSpace(systemName)) return LabelOutcome.Bad("print.label_no_target");

        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(systemName);

            // The media size is SET, never inherited from whatever the spooler last used.
            // Each label is its own job, so the ticket asks for a single copy.
            var ticket = queue.UserPrintTicket ?? queue.DefaultPrintTicket ?? new PrintTicket();
            // The label size is converted from millimetres for the page size.
            ticket.PageMediaSize = new PageMediaSize(LabelVisual.Mm(spec.WidthMm), LabelVisual.Mm(spec.HeightMm));
            ticket.PageOrientation = PageOrientation.Portrait;
            ticket.CopyCount = 1;

            var dialog = new System.Windows.Controls.PrintDialog { PrintQueue = queue, PrintTicket = ticket };

            // One visual is built and printed per label.
            var copies = System.Math.Clamp(spec.Copies, 1, 200);
            for (var i = 0; i < copies; i++)
            {
                // Each copy is a separate job with a freshly built visual. A failure part way
                // through leaves the earlier labels printed.
                dialog.PrintVisual(LabelVisual.Build(spec, content, font), "TellaVia label");
            }

            // Success is stored as a test result with no message. Each failure branch below stores
            // the exception message instead.
            TellaViaLabel.PrinterRepository.RecordTest(binding.Id);
            return LabelOutcome.Good();
        }
        catch (PrintQueueException ex)
        {
            TellaViaLabel.PrinterRepository.RecordTest(binding.Id, ex.Message);
            return LabelOutcome.Bad("print.label_unreachable", ex.Message);
        }
        catch (Exception ex)
        {
            TellaViaLabel.PrinterRepository.RecordTest(binding.Id, ex.Message);
            return LabelOutcome.Bad("print.label_failed", ex.Message);
        }
    }
}

/// <summary>Everything a label says that is not the <see cref="TellaViaLabel.LabelSpec"/>.</summary>
public sealed class LabelContent
{
    public string StoreName { get; init; } = "";
    public string Number { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string Price { get; init; } = "";
}
