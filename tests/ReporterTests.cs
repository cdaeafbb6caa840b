/*
 * Drives the reporter in two ways: as a separate process, started as the shell starts it, and in
 * process through ZatcaReporter.DrainAsync. It runs against the gateway from Gateway.Build or an
 * unreachable loopback address. Invoices are UBL snippets whose hash is the Base64 SHA-256 of
 * their XML, so a wrong hash can be planted per invoice. Process runs share the data folder, and
 * their outcome is read from the database and the last line of logs/reporter.log. Arrange and
 * AssertSkipped set up one state per skip reason, then check that the process exits 0 and leaves
 * the invoice unattempted.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Zatca;
using TellaVia.Core.Zatca.Api;
using TellaVia.Stubs.ZatcaGateway;

namespace TellaVia.Tests;

public sealed class ReporterTests
{
    /// <summary>
    /// The binding stores these credentials and DrainAsync is passed them; sending a different
    /// secret gets HTTP 401.
    /// </summary>
    private const string Csid = "TUlJQ3N0ZXN0LWNzaWQtMQ==";
    private const string Secret = "test-secret-1";

    [Fact]
    public async Task A_round_reports_the_bound_units_invoices_and_logs_a_summary()
    {
        // All three invoices belong to unit 1 of branch 7, and invoice c carries a hash that does
        // not match its XML.
        await using var gateway = await Stub.StartAsync(Gateway.Build);
        using (var db = TestData.Fresh())
        {
            db.DeviceEgs.Add(Binding());
            db.Invoices.AddRange(Signed("a", DateTime.UtcNow.AddMinutes(-3)), Signed("b", DateTime.UtcNow.AddMinutes(-2)),
                Signed("c", DateTime.UtcNow.AddMinutes(-1), hash: "not-the-hash"));
            db.SaveChanges();
        }

        // The reporter exits 0 even though one invoice fails; the outcome is read from the
        // database afterwards.
        Assert.Equal(0, RunReporter(gateway.Url));

        // A new context reads what the child process wrote.
        using var after = PosDatabase.Open();
        var states = after.Invoices.OrderBy(i => i.LocalUuid).Select(i => i.ZatcaStatus).ToList();
        Assert.Equal(["reported", "reported", "failed"], states);
        Assert.Contains("invalid-invoice-hash", after.Invoices.Single(i => i.LocalUuid == "c").ZatcaError);
        // The summary ends with branch 7, the environment and four counts, here 2 reported and 1
        // failed.
        Assert.EndsWith("فرع 7 (simulation): بُلِّغت 2 · فشلت 1 · أُجّلت 0 · متأخّرة 0", LastLogLine());
    }

    [Fact]
    public void A_round_is_skipped_without_reporting_when_it_must_not_run()
    {
        // An update staged for this device.
        Arrange(db => StagePackage(Path.Combine(PosDatabase.Directory, "updates"), "99.0.0"));
        AssertSkipped("تحديثٌ جاهز للتطبيق");

        // No database file: the device was never set up.
        TestData.Fresh().Dispose();
        // Clearing the pools makes SQLite release the file, so the folder can be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(PosDatabase.Directory, true);
        // The reporter exits 0 and does not create the database file that it found missing.
        Assert.Equal(0, RunReporter("http://127.0.0.1:9"));
        Assert.False(File.Exists(PosDatabase.FilePath));
        Assert.EndsWith("لا قاعدة بيانات — الجهاز لم يُجهَّز بعد.", LastLogLine());

        // A database an older build created.
        Arrange(db => db.GetService<IMigrator>().Migrate("20260801000000_Foundation"), migrate: false);
        // checkInvoice is off because this schema holds no invoice.
        AssertSkipped("المخطَّط يحتاج ترقية", checkInvoice: false);

        // A database a newer build migrated.
        Arrange(db => db.Database.ExecuteSql(
            $"INSERT INTO __EFMigrationsHistory (MigrationId, ProductVersion) VALUES ({"29990101000000_Newer"}, {"10.0.15"})"));
        AssertSkipped("القاعدة رقّاها إصدارٌ أحدث");

        // A binding that does not sign.
        Arrange(db => db.DeviceEgs.Single().SigningEnabled = false);
        AssertSkipped("لا وحدة فوترةٍ مربوطة.");

        // Another round holds the machine-wide lock.
        Arrange(_ => { });
        // Holding the named mutex in this process makes the child find the lock taken. It is
        // released afterwards.
        using var held = new Mutex(true, "Global\\TellaVia.Zatca.Reporter");
        AssertSkipped("دورةٌ أخرى تعمل");
        held.ReleaseMutex();
    }

    [Fact]
    public async Task Drain_waits_for_the_next_attempt_time_and_counts_what_is_overdue()
    {
        await using var gateway = await Stub.StartAsync(Gateway.Build);
        using var db = TestData.Fresh();
        db.DeviceEgs.Add(Binding());
        // waiting was issued 30 hours ago but is not due for 10 minutes, late was issued 25 hours
        // ago and is due now, and fresh is new.
        var waiting = Signed("waiting", DateTime.UtcNow.AddHours(-30));
        waiting.ZatcaNextAttemptAt = DateTime.UtcNow.AddMinutes(10);
        var late = Signed("late", DateTime.UtcNow.AddHours(-25));
        db.Invoices.AddRange(waiting, late, Signed("fresh", DateTime.UtcNow));
        db.SaveChanges();

        // The gateway is down: the oldest due invoice is deferred and the round stops there.
        using (var down = new ZatcaApiClient(new ZatcaEnvironment("simulation", new Uri("http://127.0.0.1:9/"))))
        {
            // Traced as (reported, failed, deferred, overdue): late is deferred, and the two
            // invoices issued 25 and 30 hours ago count as overdue.
            var run = await new ZatcaReporter(db, down).DrainAsync(1, Csid, Secret);
            Assert.Equal(new DrainResult(0, 0, 1, 2), run);
        }
        // One failed attempt pushes the next attempt about five minutes out, and fresh is not
        // tried at all.
        Assert.Equal(1, late.ZatcaAttempts);
        Assert.InRange(late.ZatcaNextAttemptAt!.Value, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(6));
        Assert.Equal(0, db.Invoices.Single(i => i.LocalUuid == "fresh").ZatcaAttempts);

        // Back up: only what is due is sent; the deferred invoices keep waiting and stay overdue.
        using var up = new ZatcaApiClient(new ZatcaEnvironment("simulation", new Uri(gateway.Url + "/")));
        // late is waiting for its retry time and waiting is not yet due, so only fresh is sent.
        Assert.Equal(new DrainResult(1, 0, 0, 2), await new ZatcaReporter(db, up).DrainAsync(1, Csid, Secret));
        Assert.Equal("reported", db.Invoices.Single(i => i.LocalUuid == "fresh").ZatcaStatus);

        // Refused credentials defer the invoice with the reason.
        late.ZatcaNextAttemptAt = null;
        db.SaveChanges();
        Assert.Equal(new DrainResult(0, 0, 1, 2), await new ZatcaReporter(db, up).DrainAsync(1, Csid, "wrong"));
        Assert.Equal("HTTP 401", late.ZatcaError);
    }

    private static DeviceEgs Binding() => new()
    {
        Id = 1, BranchId = 7, Environment = "simulation", Status = "active",
        SigningEnabled = true, ProductionCsid = Csid, ProductionSecret = Secret,
    };

    /// <summary>
    /// The hash defaults to the Base64 SHA-256 of the UTF-8 XML. Passing hash plants a mismatch,
    /// which the gateway reports as invalid-invoice-hash.
    /// </summary>
    private static Invoice Signed(string uuid, DateTime issuedAt, string? hash = null)
    {
        var xml = "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" "
            + "xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\">"
            + $"<cbc:UUID>{uuid}</cbc:UUID></Invoice>";
        return new Invoice
        {
            LocalUuid = uuid, StoreId = 1, BranchId = 7, IssuedAt = issuedAt, EgsId = 1, ZatcaStatus = "pending",
            SignedXml = xml, ZatcaUuid = uuid,
            InvoiceHash = hash ?? Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(xml))),
        };
    }

    /// <summary>A database with a bound unit and one pending invoice, then the case's change.</summary>
    private static void Arrange(Action<PosDbContext> change, bool migrate = true)
    {
        // migrate chooses between a freshly migrated database with one pending invoice and an
        // empty file that change migrates itself.
        using var db = migrate ? TestData.Fresh() : Empty();
        if (migrate)
        {
            db.DeviceEgs.Add(Binding());
            db.Invoices.Add(Signed("a", DateTime.UtcNow));
            db.SaveChanges();
        }
        change(db);
        // Saved again so changes that change makes to tracked entities reach the file.
        db.SaveChanges();
    }

    private static PosDbContext Empty()
    {
        // Fresh ensures the folder exists. Clearing the pools then releases the file so it can be
        // deleted.
        TestData.Fresh().Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(PosDatabase.FilePath);
        return PosDatabase.Open();
    }

    private static void AssertSkipped(string logged, bool checkInvoice = true)
    {
        // A skipped round exits 0, as a normal round does.
        Assert.Equal(0, RunReporter("http://127.0.0.1:9"));
        Assert.Contains(logged, LastLogLine());
        if (!checkInvoice) return;
        using var db = PosDatabase.Open();
        // An invoice with no attempts shows that the round stopped before reporting.
        Assert.Equal(0, db.Invoices.Single().ZatcaAttempts);
    }

    /// <summary>Stages a full package of the given version where the device's updater applies from.</summary>
    internal static void StagePackage(string folder, string version)
    {
        Directory.CreateDirectory(folder);
        // The package file name carries the version, and the nuspec inside repeats it under the id
        // TellaVia.
        using var zip = ZipFile.Open(Path.Combine(folder, $"TellaVia-{version}-full.nupkg"), ZipArchiveMode.Create);
        using var nuspec = new StreamWriter(zip.CreateEntry("TellaVia.nuspec").Open());
        nuspec.Write("<?xml version=\"1.0\"?><package xmlns=\"http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd\">"
            + $"<metadata><id>TellaVia</id><version>{version}</version><title>TellaVia</title><description>till</description>"
            + "<authors>TellaVia</authors><releaseNotes>Faster printing</releaseNotes></metadata></package>");
    }

    /// <summary>Runs the built reporter as the shell does, pointed at this test's data folder and gateway.</summary>
    private static int RunReporter(string gateway)
    {
        // The data folder and the gateway address reach the child only through the two environment
        // variables set below.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "TellaVia.Reporter.dll"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["TELLAVIA_DATA"] = PosDatabase.Directory;
        start.Environment["TELLAVIA_ZATCA_URL"] = gateway;
        using var process = Process.Start(start)!;
        // Waits with no timeout; the exit code is what the tests assert.
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Reads the log through to its last line, which holds the latest run's outcome.
    /// </summary>
    private static string LastLogLine() =>
        File.ReadLines(Path.Combine(PosDatabase.Directory, "logs", "reporter.log")).Last();
}
