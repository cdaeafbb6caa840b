using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using TellaVia.App.Localization;
using TellaVia.App.Theming;
using TellaVia.Core.Data;

namespace TellaVia.App;

public partial class App : Application
{
    /// <summary>Started with --preview-cashier: the cashier page shows sample figures and changes nothing.</summary>
    public static bool PreviewCashier { get; private set; }

    /// <summary>Started with --preview-dashboard: the dashboard launches nothing and saves no dismissal.</summary>
    public static bool PreviewDashboard { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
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
        new MainWindow().Show();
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
