using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Api;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Sync;

namespace TellaVia.Core.Sales;

/// <summary>
/// A cashier's shift on this till: opening it (with the platform), cash movements, totals from its
/// invoices and movements, parking, resuming, closing, and uploading it once closed.
/// </summary>
public sealed class ShiftService(AlvirelApi api)
{
    private const int Open = 1, Closed = 2, Parked = 3;

    /// <summary>A shift was opened, changed or closed; may be raised off the UI thread.</summary>
    public static event EventHandler? Changed;

    /// <summary>For a change to a shift made elsewhere, such as a sale issued in it.</summary>
    internal static void RaiseChanged() => Changed?.Invoke(null, EventArgs.Empty);

    /// <summary>A shift's figures as they stand.</summary>
    public sealed class LiveTotals
    {
        public decimal StartAmount { get; init; }
        public decimal CashIn { get; init; }
        public decimal Cash { get; init; }
        public decimal Network { get; init; }
        public decimal Bank { get; init; }
        /// <summary>Cash + network + bank.</summary>
        public decimal Sales { get; init; }
        public decimal Tax { get; init; }
        public int InvoiceCount { get; init; }
        public decimal ExpensesTotal { get; init; }
        /// <summary>Opening + deposits + cash sales − expenses.</summary>
        public decimal Expected { get; init; }
        public decimal SalesExTax => Sales - Tax;
    }

    /// <summary>
    /// One cash movement as recorded. "legacy" is the part of the shift's cash-in that has no
    /// itemised deposit behind it, so it has no description, time or actor.
    /// </summary>
    public sealed record CashMovement(string Kind, decimal Amount, string? Description, DateTime? At, string? Actor);

    /// <summary>One invoice of the shift for its report; At is local time.</summary>
    public sealed record ReportInvoice(string Number, DateTime At, decimal Total, bool Synced);

    public enum OpenOutcome
    {
        /// <summary>Opened here and on the platform.</summary>
        Opened,
        /// <summary>The platform could not be reached: opened here, and uploaded when closed.</summary>
        OpenedOffline,
        /// <summary>The platform already holds a shift open for the user; none was opened here.</summary>
        ServerOpenAdopted,
        /// <summary>The platform refused.</summary>
        Refused,
    }

    public sealed record OpenResult(OpenOutcome Outcome, long ServerBoxId, CashierBox? Box);

    /// <summary>The user's open shift, or null.</summary>
    public static CashierBox? Current(long userId) => Find(b => b.UserId == userId && b.Status == Open);

    /// <summary>The user's parked shift, or null.</summary>
    public static CashierBox? ParkedBox(long userId) => Find(b => b.UserId == userId && b.Status == Parked);

    public static LiveTotals Totals(CashierBox box)
    {
        using var db = PosDatabase.Open();
        var invoices = Sales(db, box.LocalId);
        var expenses = db.PosExpenses.AsNoTracking()
            .Where(e => e.BoxLocalId == box.LocalId && e.Kind == "expense").Select(e => e.Amount).ToList().Sum();
        decimal cash = invoices.Sum(i => i.Cash), network = invoices.Sum(i => i.Network), bank = invoices.Sum(i => i.Bank);
        return new LiveTotals
        {
            StartAmount = box.StartAmount,
            CashIn = box.CashIn,
            Cash = cash,
            Network = network,
            Bank = bank,
            Sales = cash + network + bank,
            Tax = invoices.Sum(i => i.Tax),
            InvoiceCount = invoices.Count,
            ExpensesTotal = expenses,
            Expected = box.StartAmount + box.CashIn + cash - expenses,
        };
    }

    /// <summary>Deposits and expenses, newest first, then what of the cash-in is not itemised.</summary>
    public static IReadOnlyList<CashMovement> CashMovements(CashierBox box)
    {
        using var db = PosDatabase.Open();
        var rows = db.PosExpenses.AsNoTracking().Where(e => e.BoxLocalId == box.LocalId).ToList();
        var names = db.PosUsers.AsNoTracking().ToDictionary(u => u.Id, u => u.Name);
        var movements = rows
            .OrderByDescending(e => e.CreatedAt).ThenByDescending(e => e.Id)
            .Select(e => new CashMovement(e.Kind, e.Amount, e.Title, e.CreatedAt?.ToUniversalTime(),
                e.UserId is { } id ? names.GetValueOrDefault(id) : null))
            .ToList();
        var legacy = box.CashIn - rows.Where(e => e.Kind == "deposit").Sum(e => e.Amount);
        if (legacy > 0) movements.Add(new CashMovement("legacy", legacy, null, null, null));
        return movements;
    }

    public static IReadOnlyList<ReportInvoice> ReportInvoices(CashierBox box)
    {
        using var db = PosDatabase.Open();
        return Sales(db, box.LocalId)
            .OrderBy(i => i.IssuedAt)
            .Select(i => new ReportInvoice(i.Number, i.IssuedAt.ToLocalTime(), i.Total, i.Status == "synced"))
            .ToList();
    }

    /// <summary>The shift's expenses, oldest first.</summary>
    public static IReadOnlyList<PosExpense> Expenses(long boxLocalId)
    {
        using var db = PosDatabase.Open();
        return db.PosExpenses.AsNoTracking()
            .Where(e => e.BoxLocalId == boxLocalId && e.Kind == "expense")
            .OrderBy(e => e.CreatedAt).ThenBy(e => e.Id)
            .ToList();
    }

    /// <summary>Records a deposit into the drawer; null when the shift is not open.</summary>
    public static CashierBox? AddCash(long boxLocalId, decimal amount, string description, long? userId)
    {
        using var db = PosDatabase.Open();
        var box = db.CashierBoxes.FirstOrDefault(b => b.LocalId == boxLocalId && b.Status == Open);
        if (box is null) return null;
        box.CashIn += amount;
        db.PosExpenses.Add(new PosExpense
        {
            BoxLocalId = box.LocalId, Kind = "deposit", Title = description.Trim(), Amount = amount,
            CreatedAt = DateTime.Now, UserId = userId,
        });
        db.SaveChanges();
        Changed?.Invoke(null, EventArgs.Empty);
        return box;
    }

    /// <summary>Records cash taken out of the drawer; null when the shift is not open.</summary>
    public static PosExpense? AddExpense(CashierBox box, string title, decimal amount, long userId)
    {
        using var db = PosDatabase.Open();
        if (!db.CashierBoxes.Any(b => b.LocalId == box.LocalId && b.Status == Open)) return null;
        var expense = new PosExpense
        {
            BoxLocalId = box.LocalId, Kind = "expense", Title = title, Amount = amount,
            CreatedAt = DateTime.Now, UserId = userId,
        };
        db.PosExpenses.Add(expense);
        db.SaveChanges();
        Changed?.Invoke(null, EventArgs.Empty);
        return expense;
    }

    /// <summary>
    /// Closes the shift with the cash counted: the variance is the count less the expected cash.
    /// A shift that is no longer open comes back as it is.
    /// </summary>
    public static CashierBox Close(CashierBox box, decimal countedCash, string? varianceReason)
    {
        var expected = Totals(box).Expected;
        using var db = PosDatabase.Open();
        var row = db.CashierBoxes.First(b => b.LocalId == box.LocalId);
        if (row.Status != Open) return row;
        row.Status = Closed;
        row.ClosedAt = DateTime.UtcNow;
        row.CountedCash = countedCash;
        row.Variance = countedCash - expected;
        row.VarianceReason = varianceReason;
        db.SaveChanges();
        Changed?.Invoke(null, EventArgs.Empty);
        return row;
    }

    /// <summary>Parks the shift with the cash counted, to resume later; null when it is not open.</summary>
    public static CashierBox? Park(CashierBox box, decimal countedCash)
    {
        using var db = PosDatabase.Open();
        var row = db.CashierBoxes.FirstOrDefault(b => b.LocalId == box.LocalId && b.Status == Open);
        if (row is null) return null;
        row.Status = Parked;
        row.ParkedCash = countedCash;
        db.SaveChanges();
        Changed?.Invoke(null, EventArgs.Empty);
        return row;
    }

    /// <summary>
    /// Opens a parked shift again; the recount less the parked cash is kept as the resume
    /// variance. Null when the shift is not parked or its user already has an open shift.
    /// </summary>
    public static CashierBox? Resume(CashierBox parked, decimal countedCash)
    {
        using var db = PosDatabase.Open();
        var row = db.CashierBoxes.FirstOrDefault(b => b.LocalId == parked.LocalId && b.Status == Parked);
        if (row is null || db.CashierBoxes.Any(b => b.UserId == row.UserId && b.Status == Open)) return null;
        row.Status = Open;
        row.ResumeVariance = countedCash - (row.ParkedCash ?? 0);
        db.SaveChanges();
        Changed?.Invoke(null, EventArgs.Empty);
        return row;
    }

    /// <summary>
    /// Opens a shift for the user in the device's branch, after asking the platform, which may
    /// already hold one open for them. The user's closed shifts that wait for upload go first, so
    /// the platform does not hold one of them open still. Without a platform the shift opens here alone.
    /// </summary>
    public async Task<OpenResult> OpenAsync(PosUser user, decimal startAmount)
    {
        await FlushClosedAsync(user).ConfigureAwait(false);
        var (storeId, branchId) = DeviceScope.Resolve();
        var result = await api.OpenShiftAsync(branchId, startAmount).ConfigureAwait(false);
        if (result.Data is { Adopted: true } existing) return new OpenResult(OpenOutcome.ServerOpenAdopted, existing.Id, null);
        if (!result.Ok && result.HttpStatus != 0) return new OpenResult(OpenOutcome.Refused, 0, null);
        using var db = PosDatabase.Open();
        var box = new CashierBox
        {
            UserId = user.Id, StoreId = storeId, BranchId = branchId, Status = Open,
            OpenedAt = DateTime.UtcNow, StartAmount = startAmount, ServerId = result.Data?.Id,
        };
        db.CashierBoxes.Add(box);
        db.SaveChanges();
        Changed?.Invoke(null, EventArgs.Empty);
        return new OpenResult(result.Ok ? OpenOutcome.Opened : OpenOutcome.OpenedOffline, box.ServerId ?? 0, box);
    }

    /// <summary>
    /// Uploads the user's closed shifts that the platform does not have yet. One that fails keeps
    /// "failed" and goes again with the next flush; the cashier is never asked to close again.
    /// </summary>
    public async Task FlushClosedAsync(PosUser user)
    {
        using var db = PosDatabase.Open();
        var waiting = db.CashierBoxes.Where(b => b.UserId == user.Id && b.Status == Closed && b.SyncStatus != "synced").ToList();
        foreach (var box in waiting)
        {
            var totals = Totals(box);
            var result = await api.UploadShiftAsync(new
            {
                id = box.ServerId, localId = box.LocalId, branchId = box.BranchId, openedAt = box.OpenedAt,
                closedAt = box.ClosedAt, startAmount = box.StartAmount, cashIn = box.CashIn,
                expenses = totals.ExpensesTotal, cash = totals.Cash, network = totals.Network, bank = totals.Bank,
                tax = totals.Tax, invoices = totals.InvoiceCount, countedCash = box.CountedCash,
                variance = box.Variance, varianceReason = box.VarianceReason,
            }).ConfigureAwait(false);
            box.SyncStatus = result.Data is not null ? "synced" : "failed";
            box.ServerId = result.Data?.Id ?? box.ServerId;
            db.SaveChanges();
        }
        if (waiting.Count > 0) Changed?.Invoke(null, EventArgs.Empty);
    }

    private static CashierBox? Find(System.Linq.Expressions.Expression<Func<CashierBox, bool>> match)
    {
        using var db = PosDatabase.Open();
        return db.CashierBoxes.AsNoTracking().OrderByDescending(b => b.LocalId).FirstOrDefault(match);
    }

    /// <summary>The shift's sales: quotes and drafts take no money.</summary>
    private static List<Invoice> Sales(PosDbContext db, long boxLocalId) =>
        db.Invoices.AsNoTracking()
            .Where(i => i.BoxLocalId == boxLocalId && i.Kind != InvoiceKind.Quote && i.Kind != InvoiceKind.Draft)
            .ToList();
}
