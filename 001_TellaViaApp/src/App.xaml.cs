using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using TellaVia.App.Localization;
using TellaVia.App.Printing;
using TellaVia.App.Theming;
using TellaVia.Core.Data;
using TellaVia.Core.Updates;
using Velopack;

namespace TellaVia.App;

public partial class App : Application
{
    /// <summary>Started with --preview-cashier: the cashier page shows sample figures and changes nothing.</summary>
    public static bool PreviewCashier { get; private set; }

    /// <summary>Started with --preview-dashboard: the dashboard launches nothing and saves no dismissal.</summary>
    public static bool PreviewDashboard { get; private set; }

    /// <summary>How often the till asks the feed for a newer version while it runs.</summary>
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(4);

    /// <summary>The update service; null for a copy that was not installed, which is not updated.</summary>
    public static UpdateService? Updates { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Velopack's install, update and uninstall hooks run (and may exit) before anything else.
        VelopackApp.Build().Run();
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex) Log("Unhandled", ex);
        };
        PreviewCashier = e.Args.Contains("--preview-cashier");
        PreviewDashboard = e.Args.Contains("--preview-dashboard");

        AppPrefs.Load();
        L.Instance.Load(AppPrefs.Current.Language);
        ThemeManager.Apply(AppPrefs.Current.Theme);
        FontManager.Restore();
        using (var db = PosDatabase.Open()) db.Database.Migrate();
        StartUpdates();
        new MainWindow().Show();
    }

    private static void StartUpdates()
    {
        var feed = UpdateFeed.ForThisDevice(out var location);
        var engine = VelopackUpdateEngine.ForThisDevice(out var installed, out _);
        if (!installed) return;
        var updates = Updates = new UpdateService(engine, feed, location);
        _ = updates.CheckOnceAsync();
        var timer = new DispatcherTimer { Interval = UpdateCheckInterval };
        timer.Tick += (_, _) => _ = updates.CheckOnceAsync();
        timer.Start();
    }

    /// <summary>Null when the till may restart for an update now; else the phrase key of why it must wait.</summary>
    public static string? UpdateRestartBlocker() => InvoicePrintQueue.IsPrinting ? "update.blocked_printing" : null;

    /// <summary>Applies the staged update and restarts the till on the new version.</summary>
    public static void RestartForUpdate()
    {
        Diagnostics("update: restarting to apply " + Updates?.State.TargetVersion);
        Updates?.ApplyAndRestart();
    }

    /// <summary>Records a failure that was handled, with its area, in logs/app.log.</summary>
    public static void Log(string area, Exception ex) => Append("app.log", area + ": " + ex);

    /// <summary>Records one diagnostic line in logs/diagnostics.log.</summary>
    public static void Diagnostics(string line) => Append("diagnostics.log", line);

    private static void Append(string file, string line)
    {
        try
        {
            var folder = Path.Combine(PosDatabase.Directory, "logs");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, file),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A log that cannot be written must not take the till down with it.
        }
    }

    /// <summary>An exception no view caught is logged and shown, and the till keeps running.</summary>
    private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log("Unhandled", e.Exception);
        MessageBox.Show(L.Instance["common.unexpected_error"] + Environment.NewLine + e.Exception.Message,
            "TellaVia", MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
    }
}
