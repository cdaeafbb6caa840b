using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Sync;

namespace TellaVia.Core.Sales;

/// <summary>The device branch's shifts, for the cashier drawer's history.</summary>
public static class ShiftHistory
{
    public const int PageSize = 20;

    /// <summary>
    /// What to list. The dates are local days already turned into UTC: shifts opened at or after
    /// <paramref name="FromUtc"/> and before <paramref name="ToUtcExclusive"/>. Status is "all",
    /// "open" (open or parked), "closed", "pending" (closed, not yet on the platform) or
    /// "failed" (its upload failed). Page counts from 0.
    /// </summary>
    public sealed record Filter(string Search, long? UserId, DateTime? FromUtc, DateTime? ToUtcExclusive,
        string Status, int Page);

    /// <summary>
    /// A page of matching shifts, newest first. Total counts the branch's shifts with no filter;
    /// Pending counts those waiting to sync whatever their date, PendingInPeriod those of them in
    /// the filter's dates. Page is the one shown, within 0 … Pages − 1.
    /// </summary>
    public sealed record Result(IReadOnlyList<CashierBox> Rows, int Page, int Pages, int Total, int Matching,
        int Pending, int PendingInPeriod);

    public static Result Read(Filter filter)
    {
        var (storeId, branchId) = DeviceScope.Resolve();
        using var db = PosDatabase.Open();
        var branch = db.CashierBoxes.AsNoTracking().Where(b => b.StoreId == storeId && b.BranchId == branchId);
        var pending = branch.Where(b => b.Status == 2 && (b.SyncStatus == null || b.SyncStatus != "synced"));
        var inPeriod = Period(branch, filter);

        var matching = inPeriod;
        if (filter.UserId is { } userId) matching = matching.Where(b => b.UserId == userId);
        if (filter.Search.Trim().Length > 0)
        {
            var pattern = PosDatabase.ContainsPattern(filter.Search);
            matching = matching.Where(b => EF.Functions.Like(b.LocalId.ToString(), pattern, "\\")
                || db.PosUsers.Any(u => u.Id == b.UserId && EF.Functions.Like(u.Name, pattern, "\\")));
        }
        matching = filter.Status switch
        {
            "open" => matching.Where(b => b.Status == 1 || b.Status == 3),
            "closed" => matching.Where(b => b.Status == 2),
            "pending" => matching.Where(b => b.Status == 2 && (b.SyncStatus == null || b.SyncStatus != "synced")),
            "failed" => matching.Where(b => b.SyncStatus == "failed"),
            _ => matching,
        };

        var count = matching.Count();
        var pages = Math.Max(1, (count + PageSize - 1) / PageSize);
        var page = Math.Clamp(filter.Page, 0, pages - 1);
        var rows = matching.OrderByDescending(b => b.OpenedAt).ThenByDescending(b => b.LocalId)
            .Skip(page * PageSize).Take(PageSize).ToList();
        return new Result(rows, page, pages, branch.Count(), count, pending.Count(), Period(pending, filter).Count());
    }

    /// <summary>The last <paramref name="days"/> days up to and including today, as dates.</summary>
    public static (DateTime From, DateTime To) LastDays(DateTime today, int days) =>
        (today.Date.AddDays(1 - days), today.Date);

    private static IQueryable<CashierBox> Period(IQueryable<CashierBox> shifts, Filter filter)
    {
        if (filter.FromUtc is { } from) shifts = shifts.Where(b => b.OpenedAt >= from);
        if (filter.ToUtcExclusive is { } to) shifts = shifts.Where(b => b.OpenedAt < to);
        return shifts;
    }
}
