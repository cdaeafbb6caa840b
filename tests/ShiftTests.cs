using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Api;
using TellaVia.Core.Auth;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Sales;
using static TellaVia.Core.Sales.ShiftService;

namespace TellaVia.Tests;

public sealed class ShiftTests
{
    /// <summary>
    /// Opens a shift for the signed-in user and asserts that the platform accepted it, then returns
    /// the local box.
    /// </summary>
    private static async Task<CashierBox> OpenAsync(decimal startAmount)
    {
        using var api = new AlvirelApi { Token = Session.Current()!.ApiToken };
        var opened = await new ShiftService(api).OpenAsync(Session.Current()!, startAmount);
        Assert.Equal(OpenOutcome.Opened, opened.Outcome);
        return opened.Box!;
    }

    /// <summary>
    /// Adds an invoice tied to the box without saving it; the caller saves. Total is the sum of the
    /// three tenders and Tax is its 15/115 share, so 345 gives 45.
    /// </summary>
    private static void Sell(PosDbContext db, CashierBox box, string number, decimal cash, decimal network = 0,
        decimal bank = 0, int kind = InvoiceKind.Sale) => db.Invoices.Add(new Invoice
    {
        LocalUuid = Guid.NewGuid().ToString(), StoreId = 1, BranchId = 1, Number = number, Kind = kind,
        BoxLocalId = box.LocalId, IssuedAt = DateTime.UtcNow, Cash = cash, Network = network, Bank = bank,
        Total = cash + network + bank, Tax = Math.Round((cash + network + bank) * 15 / 115, 2),
    });

    [Fact]
    public async Task A_shift_opens_takes_movements_and_sales_and_closes_with_its_variance()
    {
        await using var platform = await Stub.PlatformAsync();
        using var db = TestData.Fresh();
        await PlatformTests.SignInAsync();
        var box = await OpenAsync(500);
        Assert.NotNull(box.ServerId);
        // Current looks up the open shift by user, here 7.
        Assert.Equal(box.LocalId, Current(7)!.LocalId);

        // The description is stored trimmed, as the movement list shows further down.
        Assert.NotNull(AddCash(box.LocalId, 150, "  change float ", 7));
        Assert.NotNull(AddExpense(box, "Cleaning", 75, 7));
        Sell(db, box, "A-1", cash: 1000);
        Sell(db, box, "A-2", cash: 0, network: 345);
        Sell(db, box, "A-3", cash: 0, bank: 230);
        // The quote is tied to the box but is left out of the totals and out of the report's
        // invoices.
        Sell(db, box, "Q-1", cash: 999, kind: InvoiceKind.Quote);
        db.SaveChanges();
        // Cash-in without an itemised deposit behind it shows as one legacy row.
        db.CashierBoxes.Find(box.LocalId)!.CashIn += 50;
        db.SaveChanges();
        // Reloaded because the box in hand predates the direct change to CashIn.
        box = Current(7)!;

        var totals = Totals(box);
        // Expected cash is start plus cash-in plus cash sales minus expenses: 500 + 200 + 1000 −
        // 75 = 1625. Network and bank sales count toward Sales but not toward Expected.
        Assert.Equal((500m, 200m, 1000m, 345m, 230m, 1575m, 3, 75m, 1625m),
            (totals.StartAmount, totals.CashIn, totals.Cash, totals.Network, totals.Bank, totals.Sales,
             totals.InvoiceCount, totals.ExpensesTotal, totals.Expected));
        Assert.Equal(totals.Sales - totals.Tax, totals.SalesExTax);
        var movements = CashMovements(box);
        // Expenses come first, then itemised deposits, then the unitemised remainder. The
        // deposit's actor is the signed-in user's name.
        Assert.Equal(["expense", "deposit", "legacy"], movements.Select(m => m.Kind));
        Assert.Equal(("change float", "سارة القحطاني"), (movements[1].Description, movements[1].Actor));
        Assert.Equal(50m, movements[2].Amount);
        Assert.Equal("Cleaning", Expenses(box.LocalId).Single().Title);
        Assert.Equal(["A-1", "A-2", "A-3"], ReportInvoices(box).Select(i => i.Number));

        // Variance is counted cash less expected cash: 1610 − 1625 = −15. Once the shift is closed
        // at status 2, no shift is current, and cash and expense calls on the closed box return
        // null.
        var closed = Close(box, 1610, "short by a note");
        Assert.Equal((2, 1610m, -15m, "short by a note"), (closed.Status, closed.CountedCash, closed.Variance, closed.VarianceReason));
        Assert.NotNull(closed.ClosedAt);
        Assert.Null(Current(7));
        Assert.Null(AddCash(box.LocalId, 10, "", 7));
        Assert.Null(AddExpense(box, "Late", 5, 7));
    }

    [Fact]
    public async Task A_parked_shift_resumes_with_the_difference_of_the_recount()
    {
        await using var platform = await Stub.PlatformAsync();
        using var db = TestData.Fresh();
        await PlatformTests.SignInAsync();
        var box = await OpenAsync(300);

        // Parking records the counted cash, sets status 3 and takes the shift out of Current. A
        // second park of the same box returns null.
        var parked = Park(box, 450)!;
        Assert.Equal((3, 450m), (parked.Status, parked.ParkedCash));
        Assert.Null(Current(7));
        Assert.Null(Park(box, 450));

        // Resuming with a recount of 440 reopens the shift at status 1 with a variance of 440 −
        // 450 = −10. The old parked copy can't be resumed again.
        var resumed = Resume(ParkedBox(7)!, 440)!;
        Assert.Equal((1, -10m), (resumed.Status, resumed.ResumeVariance));
        Assert.Null(Resume(parked, 440));
        Assert.Null(ParkedBox(7));
    }

    [Fact]
    public async Task Opening_names_the_shift_the_platform_already_holds_open_and_opens_none()
    {
        await using var platform = await Stub.PlatformAsync();
        using var db = TestData.Fresh();
        Assert.True((await Session.SignInAsync("omar@rayhan.example", "omar-2026")).Ok);
        using var api = new AlvirelApi { Token = Session.Current()!.ApiToken };

        var opened = await new ShiftService(api).OpenAsync(Session.Current()!, 200);

        // Opening reports that server shift instead of creating one, so no local box is written.
        Assert.Equal((OpenOutcome.ServerOpenAdopted, 9001L, null), (opened.Outcome, opened.ServerBoxId, opened.Box));
        Assert.Empty(db.CashierBoxes);
    }

    [Fact]
    public async Task A_closed_shift_whose_upload_failed_goes_before_the_next_opening()
    {
        // Not disposed with using, because the test stops it partway through to go offline.
        var platform = await Stub.PlatformAsync();
        using var db = TestData.Fresh();
        await PlatformTests.SignInAsync();
        var user = Session.Current()!;
        var online = Close(await OpenAsync(100), 100, null);
        // The platform refuses the upload and still holds the shift open.
        using (var refused = new AlvirelApi { Token = "expired" })
            await new ShiftService(refused).FlushClosedAsync(user);
        // A refused upload marks the closed box as failed and keeps it.
        Assert.Equal("failed", db.CashierBoxes.AsNoTracking().Single().SyncStatus);

        // Opening first retries the failed upload. The earlier shift ends up synced with its own
        // server id, and the new shift gets a different one.
        var next = await OpenAsync(50);
        var uploaded = db.CashierBoxes.AsNoTracking().Single(b => b.LocalId == online.LocalId);
        Assert.Equal(("synced", online.ServerId), (uploaded.SyncStatus, uploaded.ServerId));
        Assert.NotEqual(online.ServerId, next.ServerId);

        // Without the platform a shift opens here alone; the platform records it when it arrives closed.
        await platform.DisposeAsync();
        using var api = new AlvirelApi { Token = user.ApiToken };
        var offline = await new ShiftService(api).OpenAsync(user, 20);
        Assert.Equal((OpenOutcome.OpenedOffline, null), (offline.Outcome, offline.Box!.ServerId));
        Close(offline.Box, 20, null);
        await using var back = await Stub.PlatformAsync();
        await new ShiftService(api).FlushClosedAsync(user);
        Assert.NotNull(db.CashierBoxes.AsNoTracking().Single(b => b.LocalId == offline.Box.LocalId).ServerId);
    }

    [Fact]
    public async Task History_filters_by_an_end_exclusive_period_clamps_the_page_and_counts_pending_across_dates()
    {
        await using var platform = await Stub.PlatformAsync();
        using var db = TestData.Fresh();
        await PlatformTests.SignInAsync();
        await PlatformTests.SyncAllAsync();
        CashierBox Shift(long user, DateTime openedUtc, int status, string? sync, long branch = 1)
        {
            var box = new CashierBox { UserId = user, StoreId = 1, BranchId = branch, Status = status, OpenedAt = openedUtc, SyncStatus = sync };
            db.CashierBoxes.Add(box);
            return box;
        }
        // Twenty-five closed, synced shifts for user 7 on the first day of the period, one minute
        // apart.
        for (var i = 0; i < 25; i++) Shift(7, new DateTime(2026, 3, 10, 8, i, 0, DateTimeKind.Utc), 2, "synced");
        // Closed but never uploaded, late on the second day, so it is pending inside the period.
        Shift(7, new DateTime(2026, 3, 11, 23, 30, 0, DateTimeKind.Utc), 2, null);
        // Closed with a failed upload well before the period, so it is pending but outside the
        // period.
        Shift(7, new DateTime(2026, 1, 5, 8, 0, 0, DateTimeKind.Utc), 2, "failed");
        // User 8's open shift starts exactly at the period's end, so the end-exclusive bound
        // leaves it out.
        var omars = Shift(8, new DateTime(2026, 3, 12, 0, 0, 0, DateTimeKind.Utc), 1, null);
        // This shift is on branch 2 and is never counted here; Total is 28, the branch-1 shifts
        // combined.
        Shift(7, new DateTime(2026, 3, 10, 9, 0, 0, DateTimeKind.Utc), 2, null, branch: 2);
        db.SaveChanges();
        DateTime march10 = new(2026, 3, 10, 0, 0, 0, DateTimeKind.Utc), march12 = march10.AddDays(2);
        ShiftHistory.Result Read(string status = "all", int page = 0, DateTime? from = null, DateTime? to = null,
            string search = "", long? user = null) => ShiftHistory.Read(new ShiftHistory.Filter(search, user, from, to, status, page));

        // Twenty-six shifts fall in the period. At 20 rows a page that makes 2 pages, so page 5
        // clamps to the last page, zero-based 1, which holds 6 rows.
        var period = Read(page: 5, from: march10, to: march12);
        Assert.Equal((26, 2, 1, 6, 28), (period.Matching, period.Pages, period.Page, period.Rows.Count, period.Total));
        // Pending counts closed shifts not yet synced, failed ones included, across all dates. The
        // second day's shift and the earlier one make 2, and only the second day's lies in the
        // period. User 8's open shift is not pending, which is why a period starting at the end
        // date has a pending count of 0.
        Assert.Equal((2, 1), (period.Pending, period.PendingInPeriod));
        Assert.Equal(0, Read(page: -1).Page);
        // User 8's shift, the newest, heads the first page.
        Assert.Equal(omars.LocalId, Read(page: 0).Rows[0].LocalId);

        // Open and closed split on status 1 and 2, giving 1 and 27. Pending and failed follow the
        // sync state instead.
        Assert.Equal(1, Read("open").Matching);
        Assert.Equal(27, Read("closed").Matching);
        Assert.Equal(2, Read("pending").Matching);
        Assert.Equal(1, Read("failed").Matching);
        Assert.Equal(omars.LocalId, Read(search: "omar").Rows.Single().LocalId);
        Assert.Equal(27, Read(user: 7).Matching);
        Assert.Equal((1, 0), (Read(from: march12).Matching, Read(from: march12).PendingInPeriod));

        // LastDays gives the seven days ending on the given day as dates with the time dropped,
        // running from six days back to the day itself.
        Assert.Equal((new DateTime(2026, 12, 7), new DateTime(2026, 12, 13)),
            ShiftHistory.LastDays(new DateTime(2026, 12, 13, 15, 0, 0), 7));
    }
}
