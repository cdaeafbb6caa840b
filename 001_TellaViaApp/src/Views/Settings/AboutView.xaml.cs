using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;

using System.Windows.Media;
using TellaVia.App.Localization;
using TellaVia.Core.Api;
using TellaVia.Core.Auth;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Sync;
using TellaVia.Core.Updates;

namespace TellaVia.App.Views.Settings;

/// <summary>
/// شاشة «حول» — تسجّل النسخة والجهاز والمتجر والفرع وعنوان الخادم ومسار قاعدة
/// البيانات، مع زرّ نسخ المجموعة كلّها دفعة واحدة لمراسلة الدعم.
/// كل معطى يُقرأ من الجهاز الحالي، بلا ضغطة إضافيّة.
/// </summary>
public partial class AboutView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Null while the view is unloaded, or when App.Updates has no service; every use goes through
    /// ?. for that reason.
    /// </summary>
    private UpdateService? _updates;

    public event EventHandler<int>? NavigateUp;

    public AboutView()
    {
        InitializeComponent();
        // Forwards the clicked breadcrumb index unchanged, so the parent decides which level to
        // return to.
        Crumb.Navigated += (_, index) => NavigateUp?.Invoke(this, index);
        // Loaded can fire again when the view is re-added to the tree, so both calls must tolerate
        // repeating.
        Loaded += (_, _) => { Reload(); AttachUpdates(); };
        // Unsubscribing here stops the service from holding this view and re-rendering it while
        // hidden.
        Unloaded += (_, _) => DetachUpdates();
    }

    /// <summary>
    /// يربط الشريط بالخدمة ويعرض حالتها الحاليّة. الاشتراك عند الظهور لا في البناء،
    /// ويُفكّ عند الإخفاء. و<see cref="App.Updates"/> قد يكون غائباً، فتُعرض عندها
    /// حالة «متوقّف».
    /// </summary>
    private void AttachUpdates()
    {
        // Detach first so a repeated Loaded never leaves two StateChanged handlers on the same
        // service.
        DetachUpdates();
        _updates = App.Updates;
        if (_updates is not null) _updates.StateChanged += OnUpdateStateChanged;
        RenderUpdates();
    }

    private void DetachUpdates()
    {
        if (_updates is not null) _updates.StateChanged -= OnUpdateStateChanged;
        _updates = null;
    }

    /// <summary>
    /// الحدث قد يُطلق من خيط خلفيّ: لا نرسم من هناك، بل نرجع إلى خيط الواجهة
    /// عبر Dispatcher.BeginInvoke، فلا نلمس عنصراً مملوكاً لخيط آخر.
    /// </summary>
    private void OnUpdateStateChanged(object? sender, EventArgs e)
        => Dispatcher.BeginInvoke(new Action(RenderUpdates));

    /// <summary>
    /// Without a service this renders as Off with zero progress, which hides the check, install and
    /// channel controls.
    /// </summary>
    private void RenderUpdates() => RenderUpdates(
        _updates?.State ?? new UpdateState(UpdatePhase.Off, null, null, 0, null, null), _updates?.Channel);

    /// <summary>
    /// يعرض ما يعرفه المشغّل عن النسخ: الحالة والتقدّم والقناة والملاحظات ووقت آخر فحص.
    /// القنوات المعروفة تترجم، وأيّة قناة مخصّصة تُعلَّم بعلامة عامّة.
    /// </summary>
    private void RenderUpdates(UpdateState state, string? channel)
    {
        // Empty when no target is known, so the status texts get a blank version rather than null.
        string target = Bidi.Ltr(state.TargetVersion ?? "");

        // وقت آخر فحص بتوقيت الجهاز المحليّ، بصيغة ثابتة لا تتبع الثقافة، ملفوفاً
        // باتجاه لاتينيّ داخل الواجهة العربيّة.
        string when = state.LastCheck is { } last
            ? Bidi.Ltr(last.ToLocalTime().ToString("yyyy-MM-dd  HH:mm", CultureInfo.InvariantCulture))
            : "—";

        UpdateStatus.Text = state.Phase switch
        {
            UpdatePhase.Off => L.Instance["update.off"],
            UpdatePhase.Idle => state.LastCheck is null
                ? L.Instance["update.never_checked"]
                : L.Instance.T("update.idle", ("time", when)),
            UpdatePhase.Checking => L.Instance["update.checking"],
            UpdatePhase.Downloading => L.Instance.T("update.downloading", ("version", target),
                ("percent", state.Progress.ToString(CultureInfo.InvariantCulture))),
            UpdatePhase.Ready => L.Instance.T("update.ready", ("version", target)),
            UpdatePhase.Failed => L.Instance.T("update.failed", ("time", when)),
            UpdatePhase.Rejected => L.Instance["update.rejected"],
            _ => "",
        };
        UpdateStatus.Foreground = state.Phase switch
        {
            UpdatePhase.Rejected => Brush("Brush.DangerInk"),
            UpdatePhase.Failed => Brush("Brush.WarnInk"),
            UpdatePhase.Ready => Brush("Brush.SuccessInk"),
            UpdatePhase.Off => Brush("Brush.InkFaint"),
            _ => Brush("Brush.Ink"),
        };

        UpdateProgress.Visibility = state.Phase == UpdatePhase.Downloading
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Set in every phase; only Downloading shows the bar, so the value elsewhere is never
        // seen.
        UpdateProgress.Value = state.Progress;

        // القناة تُظهر فقط حين تعني شيئاً: «مستقرّة» هي الحال الافتراضيّة فلا تُذكر،
        // و«تجريبيّة» أو أيّة قناة أخرى تستحقّ إشارة صريحة.
        string? channelText = channel switch
        {
            "pilot" => L.Instance["update.channel_pilot"],
            "stable" or null => null,
            _ => L.Instance["update.channel_custom"],
        };
        UpdateChannel.Text = channelText ?? "";
        // Hidden while Off as well, since a channel means nothing when updates are off.
        UpdateChannel.Visibility = channelText is null || state.Phase == UpdatePhase.Off
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        // Notes from other phases are dropped even if the state still carries them.
        string? notes = state.Phase is UpdatePhase.Ready or UpdatePhase.Downloading ? state.Notes : null;
        UpdateNotes.Text = notes ?? "";
        // الحاوية تُخفى مع نصّها حين لا ملاحظات، فلا يبقى عنوانٌ بلا محتوى.
        UpdateNotesBox.Visibility = string.IsNullOrWhiteSpace(notes)
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        CheckBtn.Visibility = state.Phase == UpdatePhase.Off
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        // Blocks a second check while one is running or a download is in progress.
        CheckBtn.IsEnabled = state.Phase is not (UpdatePhase.Checking or UpdatePhase.Downloading);

        InstallBtn.Visibility = state.Phase == UpdatePhase.Ready
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        // In Ready the refusal message is left as it is, so a re-render does not clear a reason
        // the user just saw.
        if (state.Phase != UpdatePhase.Ready)
            UpdateBlocked.Visibility = System.Windows.Visibility.Collapsed;
    }

    private Brush Brush(string key)
        => TryFindResource(key) as Brush ?? Brushes.Black;

    /// <summary>«تحقّق الآن»: يطلب فحصاً واحداً دون انتظار نتيجته.</summary>
    private void CheckUpdates_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        UpdateBlocked.Visibility = System.Windows.Visibility.Collapsed;
        // Not awaited, and the returned task is discarded; this handler never sees the result.
        _ = _updates?.CheckOnceAsync();
    }

    /// <summary>«تثبيت وإعادة التشغيل»: يُرفَض مع عرض سبب الرفض إن وُجد مانع،
    /// وإلا يطلب تأكيداً قبل إعادة تشغيل البرنامج على النسخة الجديدة.</summary>
    private void InstallUpdate_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Null means install may go ahead; otherwise the value is a localisation key for the
        // reason.
        var blocked = App.UpdateRestartBlocker();
        if (blocked is not null)
        {
            UpdateBlocked.Text = L.Instance[blocked];
            UpdateBlocked.Visibility = System.Windows.Visibility.Visible;
            // سجِّل السبب ليبقى أثره في سجلّ التشخيص.
            App.Diagnostics("update: install-and-restart refused: " + blocked);
            return;
        }
        UpdateBlocked.Visibility = System.Windows.Visibility.Collapsed;

        // The state is read again here, so the version shown is the one current at click time.
        string version = _updates?.State.TargetVersion ?? "";
        // Cancel is the default button, so pressing Enter does not restart the till.
        if (MessageBox.Show(
                L.Instance.T("update.restart_confirm", ("version", version)),
                L.Instance["update.install_restart"],
                System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question,
                System.Windows.MessageBoxResult.Cancel) == System.Windows.MessageBoxResult.OK)
        {
            App.RestartForUpdate();
        }
    }

    public void Reload()
    {
        Crumb.Set(L.Instance["nav.dashboard"], L.Instance["settings.index_title"], L.Instance["settings.about_title"]);
        Note.Text = L.Instance["settings.about_tech"];

        // ضغطةٌ واحدة تنسخ كل البنود دفعةً واحدة إلى الحافظة لمراسلة الدعم، بنصّ
        // واحد متعدّد الأسطر لا بنود مفكوكة.
        ActionBtn.Visibility = System.Windows.Visibility.Visible;
        ActionBtn.Content = L.Instance["settings.about_copy"];

        var store = DeviceScope.ActiveStore();
        var (storeId, branchId) = DeviceScope.Resolve();
        var faint = TryFindResource("Brush.Ink") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black;
        var warn = TryFindResource("Brush.InkFaint") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        var positive = TryFindResource("Brush.WarnInk") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Orange;
        // العدد يُقرأ مرّة واحدة ويُستعمل للقيمة ولونها معاً.
        int pending = PendingInvoices();

        Rows.ItemsSource = new List<InfoItem>
        {
            Row("settings.about_version", Version()),
            Row("settings.about_platform", $"Windows {Environment.OSVersion.Version}"),
            Row("settings.about_device", PairingService.Fingerprint()),
            Row("settings.about_store", store?.Name is { Length: > 0 } n
                ? n + "  " + Bidi.Ltr("#" + storeId.ToString(CultureInfo.InvariantCulture))
                : null, prose: true),
            Row("settings.about_branch", branchId > 0 ? "#" + branchId.ToString(CultureInfo.InvariantCulture) : null),
            Row("settings.about_server", AlvirelApi.BaseUrl),
            Row("settings.about_db", PosDatabase.FilePath),
            Row("settings.about_last_sync", LastSync(storeId, branchId)),
            Row("settings.about_pending", pending.ToString(CultureInfo.InvariantCulture),
                pending > 0 ? positive : null),
        };

        // A blank value always shows "—" in the warn brush, and then any tint passed in is
        // ignored.
        InfoItem Row(string key, string? value, Brush? tint = null, bool prose = false) => new()
        {
            Label = L.Instance[key],
            Value = string.IsNullOrWhiteSpace(value) ? "—" : value,
            Ink = string.IsNullOrWhiteSpace(value) ? warn : (tint ?? faint),
            IsProse = prose,
        };
    }

    /// <summary>
    /// رقم النسخة من تجميعة البرنامج، بثلاث خانات.
    /// </summary>
    private static string Version()
    {
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        return v is null ? "—" : v.ToString(3);
    }

    /// <summary>
    /// آخر مزامنة سجّلها الجهازُ لأيّ بند. لا يسأل الخادم (فالشاشة قد تُفتح بلا شبكة)
    /// بل يقرأ ما خزّنه <see cref="SyncService"/> محلياً.
    /// </summary>
    private static string? LastSync(long storeId, long branchId)
    {
        // الأحدث بين بنود الحالة المعروفة؛ غيابها كلّها يعني لم تتم مزامنة بعد.
        var times = new[] { 1, 2, 3 }
            .Select(g => SyncService.LastSyncedAt(g, storeId, branchId))
            .Where(d => d is not null)
            .Select(d => d!.Value)
            .ToList();
        if (times.Count == 0) return null;
        // The latest time is picked first and converted to local time after that.
        var latest = times.Max().ToLocalTime();
        // الصيغة نفسها المستعملة لوقت آخر فحص.
        return latest.ToString("yyyy-MM-dd  HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// عدد الفواتير التي لم تُزامَن بعد. أيّ فشل في فتح القاعدة يُعدّ صفراً.
    /// </summary>
    private static int PendingInvoices()
    {
        try
        {
            using var db = PosDatabase.Open();
            // Any status other than "synced" counts as pending.
            return db.Invoices.Count(i => i.Status != "synced");
        }
        catch
        {
            // A failure shows "0", the same as having nothing pending, and not "—".
            return 0;
        }
    }

    /// <summary>
    /// نسخ المجموعة كلّها إلى الحافظة للصقها في رسالة للدعم — سطر «البند: القيمة» لكلّ
    /// بند، نصّاً واحداً متعدّد الأسطر. فشل الحافظة لا يوقف اللوحة، فيُبتلع.
    /// </summary>
    private void Action_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Nothing is copied before Reload has filled the rows.
        if (Rows.ItemsSource is not IEnumerable<InfoItem> items) return;
        var view = string.Join(Environment.NewLine, items.Select(i => $"{i.Label}: {i.Value}"));
        try
        {
            Clipboard.SetText(view);
            // Stays "copied" until the next Reload puts back the original label.
            ActionBtn.Content = L.Instance["settings.about_copied"];
        }
        catch { /* حافظة مشغولة: يُتجاهل */ }
    }
}
