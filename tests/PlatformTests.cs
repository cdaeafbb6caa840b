/*
 * Exercises sign-in, sync and the device-side services against a platform started in the test and
 * a freshly reset local database. Tests share process-wide state: Session holds the signed-in
 * user, and DeviceScope resolves the store and branch from it. SignInAsync must run before
 * SyncAllAsync, because SyncAllAsync reads the API token from Session.Current(). After groups 1 to
 * 3 are synced, the catalog, printer, kitchen, customer and image data are read back through the
 * local services, not through the API.
 */
using TellaVia.Core.Api;
using TellaVia.Core.Auth;
using TellaVia.Core.Media;
using TellaVia.Core.Printing;
using TellaVia.Core.Sales;
using TellaVia.Core.Sync;
using TellaVia.Core.Tasks;

namespace TellaVia.Tests;

public sealed class PlatformTests
{
    /// <summary>Signs in as the seed's first user, who serves branch 1 of store 1.</summary>
    internal static async Task SignInAsync()
    {
        // The credentials are the seed user that the later assertions expect to become user id 7,
        // with store and branch (1, 1).
        var signIn = await Session.SignInAsync("sara@rayhan.example", "sara-2026");
        // The error text is the assertion message, so a refused sign-in shows its reason in the
        // test output.
        Assert.True(signIn.Ok, signIn.Error);
    }

    internal static async Task SyncAllAsync()
    {
        // Session.Current() is dereferenced, so calling this before a successful sign-in throws a
        // NullReferenceException.
        using var api = new AlvirelApi { Token = Session.Current()!.ApiToken };
        // Groups are synced in order 1, 2, 3, each with the trailing arguments 1, 1. A group that
        // does not report Ok stops the test at that group.
        foreach (var group in new[] { 1, 2, 3 })
            Assert.True((await new SyncService(api).SyncGroupAsync(group, 1, 1)).Ok);
    }

    [Fact]
    public async Task Signing_in_and_syncing_the_three_groups_fills_the_device()
    {
        // await using disposes the platform when the test ends. The second test disposes its
        // platform part-way through instead.
        await using var platform = await Stub.PlatformAsync();
        using var db = TestData.Fresh();
        await SignInAsync();
        Assert.Equal("tok-sara-7", Session.Current()!.ApiToken);
        // Resolve yields (1, 1) once signed in and (0, 0) when no session exists, as the next test
        // shows.
        Assert.Equal((1L, 1L), DeviceScope.Resolve());

        await SyncAllAsync();

        // Everything from here on is read from the local database that the three syncs filled.
        Assert.Equal("مقهى الريحان", DeviceScope.ActiveStore()!.Name);
        Assert.Equal(2, db.Branches.Count());
        Assert.Equal(2, db.PosUsers.Count());
        Assert.Equal(["Bar", "Cashier receipt", "Labels", "Office"], db.Printers.Select(p => p.Name).OrderBy(n => n).ToList());
        // The default printer is id 31 and the printer assigned to "barcode" is 34. The kitchen
        // section below points at 32.
        Assert.Equal((31L, 34L), (PrinterRepository.Default()!.Id, PrinterRepository.AssignedTo("barcode")));
        Assert.Equal(4, db.Products.Count());
        Assert.Equal(2, db.ProductUnits.Count());
        Assert.Equal(["حلويات", "مشروبات ساخنة"], CatalogService.Categories().Select(c => c.Name).ToList());
        Assert.Equal(2, db.Customers.Count());
        Assert.Equal(("البار", 32L), (KitchenSettings.Current().Sections.Single().Name, KitchenSettings.Current().Sections.Single().PrinterId));
        Assert.NotNull(ImageCache.PathFor(1, "coffee.png"));
        // Product 100 carries a stock of 18 and product 101 a null stock, so the two values are
        // compared as nullable decimals.
        var stock = CatalogService.Products(null).ToDictionary(p => p.Id, p => p.Stock);
        Assert.Equal<decimal?>([18m, null], [stock[100], stock[101]]);
        // Group 2 was synced just now for (1, 1), so its time falls within the last minute. The
        // pair (1, 2) was never synced and has no time.
        Assert.InRange(SyncService.LastSyncedAt(2, 1, 1)!.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        Assert.Null(SyncService.LastSyncedAt(2, 1, 2));
    }

    [Fact]
    public async Task A_wrong_password_or_a_platform_that_is_down_leaves_session_and_data_as_they_were()
    {
        // This platform is not wrapped in await using, so the test can dispose it part-way and
        // observe behaviour while it is down.
        var platform = await Stub.PlatformAsync();
        using var db = TestData.Fresh();
        var wrong = await Session.SignInAsync("sara@rayhan.example", "guess");
        Assert.False(wrong.Ok);
        Assert.Equal("The e-mail or the password is wrong.", wrong.Error);
        // A refused sign-in leaves no session, so the scope falls back to (0, 0) and no users are
        // written.
        Assert.Null(Session.Current());
        Assert.Equal((0L, 0L), DeviceScope.Resolve());
        Assert.Empty(db.PosUsers);

        await SignInAsync();
        await SyncAllAsync();
        var synced = SyncService.LastSyncedAt(2, 1, 1);
        // From here on the platform is gone, and each call below must fail without touching what
        // the earlier sync stored.
        await platform.DisposeAsync();

        // A sign-in that cannot reach the platform fails and keeps the existing session of user 7
        // rather than clearing it.
        Assert.False((await Session.SignInAsync("omar@rayhan.example", "omar-2026")).Ok);
        Assert.Equal(7, Session.Current()!.Id);
        Assert.Equal((1L, 1L), DeviceScope.Resolve());
        using var api = new AlvirelApi { Token = Session.Current()!.ApiToken };
        var sync = await new SyncService(api).SyncGroupAsync(2, 1, 1);
        Assert.False(sync.Ok);
        Assert.False(string.IsNullOrEmpty(sync.Message));
        // The four synced products remain, and group 2 keeps its earlier sync time, because the
        // failed sync wrote nothing.
        Assert.Equal(4, db.Products.Count());
        Assert.Equal(synced, SyncService.LastSyncedAt(2, 1, 1));
    }

    [Fact]
    public async Task A_pin_set_up_signs_its_user_in_at_the_next_start()
    {
        await using var platform = await Stub.PlatformAsync();
        using var db = TestData.Fresh();
        await SignInAsync();
        // The PIN is set for the signed-in user before SignOut, and it is still usable afterwards.
        Session.SetPin("2468");
        Session.SignOut();

        // A wrong PIN fails, and so does the right PIN under another user id (8); neither leaves a
        // session. Only user 7 with 2468 signs in.
        Assert.False(Session.SignInWithPin(7, "1111"));
        Assert.False(Session.SignInWithPin(8, "2468"));
        Assert.Null(Session.Current());
        Assert.True(Session.SignInWithPin(7, "2468"));
        Assert.Equal(7, Session.UserId);
    }

    [Fact]
    public void Tasks_count_by_due_day_list_by_month_and_toggle()
    {
        using var db = TestData.Fresh();
        // Due days come from the local date and are formatted invariantly as yyyy-MM-dd, the form
        // that TaskService.Add receives.
        var today = DateOnly.FromDateTime(DateTime.Today);
        string Day(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var overdue = TaskService.Add(7, "Call the roaster", Day(today.AddDays(-1)), null);
        var due = TaskService.Add(7, "Count the dates", Day(today), "shelf 2", customerId: 500, customerName: "محمد");
        TaskService.Add(7, "Renew the licence", Day(today.AddMonths(2)), null);
        TaskService.Add(8, "Someone else's", Day(today), null);

        // Traced: user 7 has one task due yesterday, one due today and one due in two months,
        // giving (1, 1, 0, 3). User 8's task is not counted. Toggling today's task gives (1, 0, 1,
        // 2), and toggling it back restores the first result.
        Assert.Equal(new TaskSummary(1, 1, 0, 3), TaskService.Summary(7));
        TaskService.Toggle(due.Id);
        Assert.Equal(new TaskSummary(1, 0, 1, 2), TaskService.Summary(7));
        TaskService.Toggle(due.Id);
        Assert.Equal(new TaskSummary(1, 1, 0, 3), TaskService.Summary(7));
        // Removing yesterday's task drops the first count to 0 and the last to 2.
        TaskService.Remove(overdue.Id);
        Assert.Equal(new TaskSummary(0, 1, 0, 2), TaskService.Summary(7));

        // A month lists by year and month only: open tasks first, each part by due date.
        var end = TaskService.Add(7, "Stocktake", "2026-03-31", null);
        var start = TaskService.Add(7, "Pay rent", "2026-03-01", null);
        TaskService.Add(7, "Next month", "2026-04-01", null);
        // Any day of the month selects it, so the 15th and the 31st give the same March list
        // without the April task. Both tasks open sort by due day, the 1st before the 31st. Once
        // the 1st is done, it moves after the open task.
        Assert.Equal([start.Id, end.Id], TaskService.Month(7, new DateOnly(2026, 3, 15)).Select(t => t.Id));
        TaskService.Toggle(start.Id);
        Assert.Equal([end.Id, start.Id], TaskService.Month(7, new DateOnly(2026, 3, 31)).Select(t => t.Id));
        // The customer id passed to Add is stored and comes back through Month.
        Assert.Equal(500, TaskService.Month(7, today).Single(t => t.Id == due.Id).CustomerId);
    }

    [Fact]
    public async Task Customers_are_found_by_name_or_phone_and_created_through_the_platform()
    {
        await using var platform = await Stub.PlatformAsync();
        using var db = TestData.Fresh();
        await SignInAsync();
        await SyncAllAsync();

        // Search matches part of a phone number or a name, within one store. The same name in
        // store 2 finds nothing.
        Assert.Equal("محمد العتيبي", CustomerService.Search("0551", 1).Single().Name);
        Assert.Equal(35.50m, CustomerService.Search("lina", 1).Single().Balance);
        Assert.Empty(CustomerService.Search("lina", 2));

        using var api = new AlvirelApi { Token = Session.Current()!.ApiToken };
        // Creation goes through the platform, and local Search finds the new customer at once,
        // even with "nora" in lower case. A second customer with the same phone is refused with
        // the message asserted below.
        var created = await CustomerService.CreateAsync(api, "Nora", "0555550000", 1);
        Assert.True(created.Ok);
        Assert.Equal(created.Customer!.Id, CustomerService.Search("nora", 1).Single().Id);
        var twice = await CustomerService.CreateAsync(api, "Nora B", "0555550000", 1);
        Assert.False(twice.Ok);
        Assert.Equal("A customer with this phone already exists.", twice.Error);
    }
}
