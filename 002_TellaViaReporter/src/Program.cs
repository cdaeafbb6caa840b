using System.Globalization;
using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Updates;
using TellaVia.Core.Zatca;
using TellaVia.Core.Zatca.Api;

namespace TellaVia.Reporter;

/// <summary>
/// One reporting round. The process does one thing, so
/// scheduling is the shell's job; a named mutex keeps it to
/// one run at a time on a device.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Zero on purpose: a round already in flight is about to
    /// make the same call — a second one waiting and then
    /// finding nothing due is not worth having a process sit
    /// around for.
    /// </summary>
    private static readonly TimeSpan LockTimeout = TimeSpan.Zero;

    /// <summary>
    /// The Global prefix makes the name machine-wide, so rounds started from different sessions
    /// still exclude each other.
    /// </summary>
    private const string MutexName = "Global\\TellaVia.Zatca.Reporter";

    private static async Task<int> Main()
    {
        // The reporter is a second process: a round in flight
        // during an update would keep the files it uses locked.
        // A device with an update pending gets no round at all.
        if (UpdatePending())
        {
            Log("تحديثٌ جاهز للتطبيق — تُخطّى الدورة كي لا تُقفَل ملفّاته.");
            return 0;
        }

        // Whether this call created the mutex is ignored. Only the wait below decides ownership.
        var mutex = new Mutex(initiallyOwned: false, MutexName, out _);
        try
        {
            // An abandoned mutex means the previous round died
            // holding it: ownership passes to this round.
            bool owned;
            try
            {
                // With a zero timeout, this only tests the mutex and returns at once. It never
                // blocks.
                owned = mutex.WaitOne(LockTimeout);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned wait still hands the mutex to this thread, so the finally below
                // must release it like a normal acquisition.
                owned = true;
            }

            if (!owned)
            {
                Log("دورةٌ أخرى تعمل — تُخطّى هذه.");
                return 0;
            }

            try
            {
                return RunAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // A failed round is logged, not surfaced — nothing
                // here owns a window, and the shell re-runs it on
                // its own schedule.
                Log($"فشلت الدورة: {ex.GetType().Name}: {ex.Message}");
                // The shell sees a nonzero exit only for a round that threw. Every skip path
                // returns 0.
                return 1;
            }
            finally
            {
                // This is reached only after ownership was gained, because the not-owned case
                // returns before this try. Releasing a mutex this thread does not own would throw.
                mutex.ReleaseMutex();
            }
        }
        finally
        {
            mutex.Dispose();
        }
    }

    /// <summary>
    /// Fails OPEN on purpose: a round that cannot tell whether an
    /// update is pending still runs, so an unreadable update
    /// setting never turns into a reporter that does nothing.
    /// </summary>
    private static bool UpdatePending()
    {
        try
        {
            // The feed supplies the location that the engine checks for a staged version.
            _ = UpdateFeed.ForThisDevice(out var location);
            var engine = VelopackUpdateEngine.ForThisDevice(out _, out _);
            return engine.PendingVersion(location) is not null;
        }
        catch (Exception ex)
        {
            Log($"تعذّر فحص التحديث المعلّق ({ex.GetType().Name}) — تكمل الدورة.");
            return false;
        }
    }

    private static async Task<int> RunAsync()
    {
        // Opening the database would create it when the file is
        // missing, so existence is checked BEFORE anything opens
        // the file. A round on an uninitialised device has
        // nothing to do.
        if (!File.Exists(PosDatabase.FilePath))
        {
            Log("لا قاعدة بيانات — الجهاز لم يُجهَّز بعد.");
            return 0;
        }

        using var db = PosDatabase.Open();

        // A round must finish or lose the rows it holds, so the
        // command timeout is raised above the default.
        db.Database.SetCommandTimeout(60);

        // Migrating is the app's job: a device with pending
        // migrations gets no round. Neither does one whose
        // migrations are newer than this build — the reporter
        // would mark rows reported against a schema it does not
        // understand.
        if (db.Database.GetPendingMigrations().Any())
        {
            Log("المخطَّط يحتاج ترقية — تُترَك للتطبيق. لا تبليغ هذه الدورة.");
            return 0;
        }
        if (PosDatabase.UnknownMigrations(db).Count > 0)
        {
            Log("القاعدة رقّاها إصدارٌ أحدث من هذا — لا تبليغ هذه الدورة.");
            return 0;
        }

        // Only active bindings with signing enabled and a
        // production credential are reported for.
        var bound = db.Set<DeviceEgs>().AsNoTracking()
            .Where(x => x.SigningEnabled && x.Status == "active"
                     && x.ProductionCsid != null && x.ProductionSecret != null)
            .ToList();
        // Nothing is drained when no binding qualifies. The empty list is logged, so a device with
        // no usable binding still leaves a trace.
        if (bound.Count == 0)
        {
            Log("لا وحدة فوترةٍ مربوطة.");
            return 0;
        }

        var total = 0;
        // An exception from any binding escapes to Main, which ends the round. Bindings later in
        // the list then wait for the next scheduled start.
        foreach (var egs in bound)
        {
            // One client per binding: the endpoint is the
            // binding's declared environment.
            using var client = new ZatcaApiClient(ZatcaEnvironment.Parse(egs.Environment));
            var run = await new ZatcaReporter(db, client)
                .DrainAsync(egs.Id, egs.ProductionCsid!, egs.ProductionSecret!)
                .ConfigureAwait(false);

            // Only reported invoices are summed. Failed, deferred and overdue counts are logged
            // per binding and not totalled.
            total += run.Reported;

            // Only say something when there was something to
            // say — the log is not a heartbeat.
            if (run.Reported + run.Failed + run.Deferred + run.Overdue > 0)
            {
                Log($"فرع {egs.BranchId} ({egs.Environment}): " +
                    $"بُلِّغت {run.Reported} · فشلت {run.Failed} " +
                    $"· أُجّلت {run.Deferred} · متأخّرة {run.Overdue}");
            }
        }

        // Exit code 0 either way: idle is the normal case.
        return total > 0 ? 0 : 0;
    }

    private static void Log(string message)
    {
        try
        {
            var dir = Path.Combine(PosDatabase.Directory, "logs");
            // This does nothing when the folder already exists, so it is safe to run on every log
            // line.
            Directory.CreateDirectory(dir);
            // The timestamp uses the invariant culture so that a device set to an Arabic locale
            // still writes Gregorian dates with Western digits. Without it, lines could carry
            // Hijri dates and sort differently. The encoder writes no byte-order mark, so appended
            // lines stay plain UTF-8 text.
            File.AppendAllText(Path.Combine(dir, "reporter.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + message + Environment.NewLine,
                new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A log that cannot be written must not turn an
            // advisory round into a failure.
        }
    }
}
