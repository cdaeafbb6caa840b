using System.Globalization;
using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;

namespace TellaVia.Core.Printing;

/// <summary>The branch's printers as synced, and what each prints for on this till.</summary>
public static class PrinterRepository
{
    public static IReadOnlyList<Printer> All()
    {
        using var db = PosDatabase.Open();
        return db.Printers.AsNoTracking().OrderBy(p => p.Id).ToList();
    }

    /// <summary>This till's receipt printer: the active one with the "receipt" role, else the first active thermal one.</summary>
    public static Printer? Default()
    {
        var active = All().Where(p => p.IsActive).ToList();
        return active.FirstOrDefault(p => HasRole(p, "receipt")) ?? active.FirstOrDefault(p => p.Paper is "58" or "80");
    }

    /// <summary>The id of the active printer that has the role; 0 when none has.</summary>
    public static long AssignedTo(string role) =>
        All().FirstOrDefault(p => p.IsActive && HasRole(p, role))?.Id ?? 0;

    /// <summary>Keeps the last test of a printer (a print through it): when, and its error or none.</summary>
    public static void RecordTest(long printerId, string? error = null)
    {
        using var db = PosDatabase.Open();
        db.SetSetting(string.Create(CultureInfo.InvariantCulture, $"printer.test.{printerId}"),
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + " " + (error ?? "ok"));
        db.SaveChanges();
    }

    private static bool HasRole(Printer printer, string role) =>
        (printer.Roles ?? "").Split(',', StringSplitOptions.TrimEntries).Contains(role, StringComparer.OrdinalIgnoreCase);
}
