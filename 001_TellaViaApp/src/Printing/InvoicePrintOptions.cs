using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Printing;
using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Printing;
using TellaVia.Core.Sync;

namespace TellaVia.App.Printing;

/// <summary>Which template, language, width and printers an invoice may be printed with.</summary>
internal static class InvoicePrintOptions
{
    /// <summary>
    /// Resolves the saved print preferences against the branch's invoice template,
    /// per invoice kind (1 receipt, 2 issuance). A template type that is not allowed
    /// for the kind falls back to the one the branch's template implies.
    /// </summary>
    internal static PrintPreferences Resolve(PrintPreferences saved, int kind = 1)
    {
        // The store and branch come from this device's scope, so a device with no matching branch
        // row reads template 0 and takes the last fallback below.
        var (store, branch) = DeviceScope.Resolve();
        using var db = PosDatabase.Open();
        var authoritative = db.Branches.AsNoTracking()
            .FirstOrDefault(b => b.StoreId == store && b.BranchId == branch)?.InvoiceTemplate ?? 0;

        // Issuance always falls back to type 4. For receipts, templates 8 and 9 imply 5, templates
        // 1, 4, 5 and 6 imply 2, and any other value, 0 included, implies 1.
        var allowed = kind == 2
            ? 4
            : authoritative is 8 or 9
                ? 5
                : authoritative is 1 or 4 or 5 or 6 ? 2 : 1;

        // A copy is returned and saved is left unchanged. A width other than 58 becomes 80, and
        // copies are held to 1..5, so 0 prints once and 9 prints five times.
        return saved with
        {
            // The OPERATOR's choice is authoritative. Only a value that is not allowed
            // for this kind is overridden.
            TemplateType = InvoiceTemplates.Allowed(saved.TemplateType, kind) ? saved.TemplateType : allowed,

            // An explicit Arabic or English choice is kept; otherwise the branch's
            // template decides between English and Arabic.
            Language = saved.Language is "ar" or "en"
                ? saved.Language
                : authoritative is 6 or 7 or 9 ? "en" : "ar",

            WidthMm = saved.WidthMm == 58 ? 58 : 80,
            Copies = Math.Clamp(saved.Copies, 1, 5),
        };
    }

    /// <summary>
    /// The printers this computer can use, shaped to the job: receipts go to a 58/80mm
    /// thermal, everything else to an A4 printer.
    /// </summary>
    internal static List<InvoicePrinterChoice> Printers(int type, int widthMm)
    {
        // Only type 1 is matched by roll width. Every other type looks for A4, so the width is
        // ignored there.
        var paper = type == 1
            ? widthMm.ToString(CultureInfo.InvariantCulture)
            : "A4";

        var active = PrinterRepository.All().Where(p => p.IsActive).ToArray();

        var choices = active.Where(p => p.Paper == paper)
            .Select(p => new InvoicePrinterChoice(p.Id, p.Name, p))
            .ToList();

        // Thermal jobs are offered only saved printers. Discovered queues are added only for A4.
        if (type == 1) return choices;

        // Queues already known as thermal printers are not offered again for A4.
        var thermalNames = active.Where(p => p.Paper is "58" or "80").Select(p => p.SystemName ?? p.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A discovered printer keeps a NEGATIVE id that cannot collide with a row
        // id. Only A4-capable queues are offered.
        foreach (var printer in SystemPrinters.All().Where(p =>
            !p.Offline && !thermalNames.Contains(p.Name) &&
            !p.Name.Equals("Fax", StringComparison.OrdinalIgnoreCase) &&
            !p.Name.Contains("OneNote", StringComparison.OrdinalIgnoreCase) &&
            SupportsA4(p.Name)))
        {
            // A queue already offered through a saved printer row is skipped, compared
            // case-insensitively by system name, or by name when the row has none.
            if (choices.Any(p => string.Equals(p.Printer.SystemName ?? p.Printer.Name, printer.Name, StringComparison.OrdinalIgnoreCase))) continue;
            // The first 8 bytes of the name's SHA-256 are read, the sign bit is cleared and the
            // result is negated. The same name therefore gets the same id on every call, so a
            // saved choice can match it again.
            var id = -(long)(BitConverter.ToUInt64(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(printer.Name)), 0) & long.MaxValue);
            choices.Add(new InvoicePrinterChoice(id, printer.Name, new Printer
            {
                Id = id,
                Name = printer.Name,
                SystemName = printer.Name,
                Paper = "A4",
                Transport = "system",
                IsActive = true,
            }));
        }
        return choices;
    }

    /// <summary>
    /// Whether the queue lists ISO A4 among its media sizes. A queue that cannot be
    /// asked is not offered.
    /// </summary>
    private static bool SupportsA4(string name)
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(name);
            // This asks the driver live for each candidate queue, so listing printers costs one
            // capability query per queue.
            return queue.GetPrintCapabilities().PageMediaSizeCapability
                .Any(s => s.PageMediaSizeName == PageMediaSizeName.ISOA4);
        }
        catch (PrintSystemException) { return false; }
    }

    /// <summary>
    /// The printer to select. The one the invoice was saved with wins; failing that the
    /// default printer on this computer; failing that whatever is offered.
    /// </summary>
    internal static long? SelectPrinter(IReadOnlyList<InvoicePrinterChoice> printers, long requested)
    {
        // The requested id is checked first, so a discovered printer's negative id still wins when
        // it is offered.
        if (printers.Any(p => p.Id == requested)) return requested;
        var routed = PrinterRepository.Default()?.Id;
        // An empty list yields no selection rather than an error.
        var found = printers.FirstOrDefault(p => p.Id == routed);
        // When the default printer is not among the choices, the first offered entry is used.
        return found != null ? found.Id : printers.FirstOrDefault()?.Id;
    }
}
