/*
 * Shows the signed-in user's current cashier shift and a filtered, paged history of shift boxes
 * for the device's store and branch. It also opens modals to start, resume, manage or report on a
 * shift. Reload re-reads the store scope, owner names and cashier choices from the local database,
 * then calls RenderCurrent and, once the view is loaded, RenderHistory. Reload runs on load, on
 * refresh, on language or theme changes and when ShiftService reports a change. The _updating flag
 * stops history renders while controls are set from code, and a timer debounces search typing.
 * _defaultPeriod records the period the view last set itself, so later reloads reset only dates
 * the user has not changed.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using TellaVia.App.Controls;
using TellaVia.App.Localization;
using TellaVia.App.Theming;
using TellaVia.App.Views.Sales.Modals;
using TellaVia.Core.Api;
using TellaVia.Core.Auth;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Sales;
using TellaVia.Core.Sync;

namespace TellaVia.App.Views.Cashier;

public partial class CashierDrawerView
{
    /// <summary>
    /// The box shown in the current panel: the user's open shift, or the parked box when none is
    /// open. It is null when nobody is signed in or neither box exists, and CurrentReport_Click
    /// then does nothing.
    /// </summary>
    private CashierBox? _currentBox;
    /// <summary>
    /// User id to display name for the store, rebuilt by every Reload. Owner falls back to an
    /// "unknown user" text for ids that are missing or have an empty name.
    /// </summary>
    private Dictionary<long, string> _owners = [];
    /// <summary>
    /// Currency code appended by Money. When there is no active store it is empty and amounts show
    /// with no suffix.
    /// </summary>
    private string _currency = "";
    /// <summary>
    /// Zero-based history page. RenderHistory overwrites it with the page ShiftHistory.Read
    /// reports, so later Previous/Next clicks step from that value.
    /// </summary>
    private int _page;
    /// <summary>
    /// Status filter taken from the checked radio button's Tag. DefaultView counts as default only
    /// when it is "all".
    /// </summary>
    private string _filter = "all";
    /// <summary>
    /// _loaded keeps a repeated Loaded from attaching handlers twice and makes queued work a no-op
    /// after Unloaded. _updating suppresses RenderHistory and the change handlers during
    /// programmatic updates.
    /// </summary>
    private bool _loaded, _updating;
    /// <summary>
    /// The period ApplyDefaultPeriod last wrote into the date pickers; it stays null until the
    /// first load.
    /// </summary>
    private (DateTime From, DateTime To)? _defaultPeriod;
    /// <summary>
    /// Each keystroke restarts this timer, so history renders only after 250 ms without typing.
    /// </summary>
    private readonly DispatcherTimer _searchDelay = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// The Tag of the selected combo item. The "all cashiers" item carries a null id, so null here
    /// means no cashier filter.
    /// </summary>
    private long? SelectedCashier => (CashierFilter.SelectedItem as ComboBoxItem)?.Tag as long?;

    public CashierDrawerView()
    {
        InitializeComponent();
        // Stopping first makes one pause in typing produce exactly one render.
        _searchDelay.Tick += (_, _) => { _searchDelay.Stop(); RenderHistory(); };
        Loaded += (_, _) =>
        {
            if (_loaded) return;
            _loaded = true;
            // The first load forces the seven-day default; later loads keep the user's dates if
            // they differ from the recorded default.
            ApplyDefaultPeriod(_defaultPeriod is null);
            L.Instance.LanguageChanged += PresentationChanged;
            ThemeManager.ThemeChanged += PresentationChanged;
            ShiftService.Changed += ShiftChanged;
            Reload();
        };
        Unloaded += (_, _) =>
        {
            // The static events hold delegates to this view; unsubscribing keeps a detached view
            // from reloading and from staying reachable through them.
            _loaded = false;
            _searchDelay.Stop();
            L.Instance.LanguageChanged -= PresentationChanged;
            ThemeManager.ThemeChanged -= PresentationChanged;
            ShiftService.Changed -= ShiftChanged;
        };
    }

    public void Reload()
    {
        // Moves a still-untouched default period to the current last seven days without overriding
        // dates the user picked.
        ApplyDefaultPeriod(false);
        var store = DeviceScope.ActiveStore();
        _currency = store?.CurrencyCode ?? "";
        var (storeId, branchId) = DeviceScope.Resolve();
        using var db = PosDatabase.Open();
        var branch = db.Branches.AsNoTracking().FirstOrDefault(b => b.StoreId == storeId && b.BranchId == branchId);
        // Joins only non-blank names, so a missing branch leaves just the store name.
        ScopeText.Text = string.Join(" · ", new[] { store?.Name, branch?.Name }.Where(n => !string.IsNullOrWhiteSpace(n)));
        _owners = db.PosUsers.AsNoTracking().Where(u => u.StoreId == storeId).ToDictionary(u => u.Id, u => u.Name);
        // The cashier list holds only users who own boxes in this store and branch, not every
        // store user.
        var ownerIds = db.CashierBoxes.Where(b => b.StoreId == storeId && b.BranchId == branchId).Select(b => b.UserId).Distinct().ToList();
        // Captured before ItemsSource is replaced, so the same cashier can be selected again by
        // id.
        var selected = SelectedCashier;
        var choices = ownerIds.Select(id => new CashierChoice(id, Owner(id))).OrderBy(c => c.Name).ToList();
        choices.Insert(0, new CashierChoice(null, L.Instance["cashier.all_cashiers"]));
        // Replacing ItemsSource and SelectedItem raises Cashier_Changed; the flag stops those
        // changes from rendering, and history renders once below.
        _updating = true;
        var items = choices.Select(c => new ComboBoxItem { Content = c.Name, Foreground = Res("Brush.Ink"), Tag = c.Id, Style = (Style)FindResource("ComboItem") }).ToList();
        CashierFilter.ItemsSource = items;
        // Falls back to "all cashiers" when the previous cashier no longer owns a box here.
        CashierFilter.SelectedItem = items.FirstOrDefault(c => (long?)c.Tag == selected) ?? items[0];
        _updating = false;
        RenderCurrent();
        if (_loaded) RenderHistory();
        UpdatedText.Text = L.Instance.T("cashier.updated_at", ("time", DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture)));
    }

    private void PresentationChanged(object? sender, EventArgs e) => Reload();

    private void ShiftChanged(object? sender, EventArgs e)
    {
        // Reload touches controls, so a change raised off the UI thread is queued to the
        // dispatcher. _loaded is checked when the work runs, so a view unloaded in the meantime
        // does nothing.
        if (Dispatcher.CheckAccess()) { if (_loaded) Reload(); }
        else Dispatcher.BeginInvoke(() => { if (_loaded) Reload(); });
    }

    private void RenderCurrent()
    {
        var user = Session.Current();
        // An open shift takes precedence over a parked box; both stay null when no one is signed
        // in.
        var open = user is null ? null : ShiftService.Current(user.Id);
        var parked = user is null ? null : ShiftService.ParkedBox(user.Id);
        _currentBox = open ?? parked;
        var hasBox = _currentBox is not null;
        // Details, report and metrics appear for an open or a parked box, but movement and
        // settlement only for an open one. The open button appears without an open shift and reads
        // "resume" when a parked box exists.
        CurrentDetails.Visibility = CurrentReportButton.Visibility = MetricGrid.Visibility = hasBox ? Visibility.Visible : Visibility.Collapsed;
        MovementButton.Visibility = SettlementButton.Visibility = open is null ? Visibility.Collapsed : Visibility.Visible;
        OpenButton.Visibility = open is null ? Visibility.Visible : Visibility.Collapsed;
        OpenButton.Content = L.Instance[parked is null ? "sales.open_shift" : "sales.resume_shift"];
        OpenButton.IsEnabled = user is not null;
        StateBadge.Visibility = hasBox ? Visibility.Visible : Visibility.Collapsed;
        if (_currentBox is null)
        {
            StateTitle.Text = L.Instance["sales.no_open_shift"];
            var (storeId, branchId) = DeviceScope.Resolve();
            using var db = PosDatabase.Open();
            // With no box for this user, the code checks for any box in scope with status 1 or 3,
            // the values Map shows as open and parked. If one exists, the cashier is told another
            // user holds the shift instead of seeing the open hint.
            var another = db.CashierBoxes.Any(b => b.StoreId == storeId && b.BranchId == branchId && (b.Status == 1 || b.Status == 3));
            StateSub.Text = L.Instance[another ? "cashier.other_user_shift" : "cashier.open_hint"];
            return;
        }

        // A box that came only from ParkedBox gets the warning badge; an open shift gets the
        // success badge.
        var currentParked = open is null;
        StateTitle.Text = $"{L.Instance["sales.shift"]} {_currentBox.LocalId} · {Owner(_currentBox.UserId)}";
        // Shows the opening date and time separately in local time, with a dash for each when
        // OpenedAt is null.
        StateSub.Text = $"{L.Instance["sales.opened_at"]}: {_currentBox.OpenedAt?.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "—"} · {L.Instance["cashier.at_time"]} {_currentBox.OpenedAt?.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) ?? "—"}";
        StateBadgeText.Text = L.Instance[currentParked ? "cashier.parked" : "sales.shift_open"];
        StateBadgeText.Foreground = Res(currentParked ? "Brush.WarnInk" : "Brush.SuccessInk");
        StateBadge.Background = Res(currentParked ? "Brush.WarnSoft" : "Brush.SuccessSoft");
        var t = ShiftService.Totals(_currentBox);
        ExpectedText.Text = Money(t.Expected);
        SalesText.Text = Money(t.Sales);
        InvoiceCountText.Text = t.InvoiceCount.ToString(CultureInfo.InvariantCulture);
        CashText.Text = Money(t.Cash);
        NetworkText.Text = Money(t.Network);
        OpeningText.Text = Money(t.StartAmount);
        DepositText.Text = Money(t.CashIn);
        ExpenseText.Text = Money(t.ExpensesTotal);
        BankText.Text = Money(t.Bank);
        TaxText.Text = Money(t.Tax);
    }

    private void RenderHistory()
    {
        if (!_loaded || _updating) return;
        // Compares calendar dates only. A From later than To shows an error and clears the list
        // without querying.
        var invalid = FromDate.SelectedDate is { } f && ToDate.SelectedDate is { } r && f.Date > r.Date;
        DateError.Visibility = invalid ? Visibility.Visible : Visibility.Collapsed;
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ResetButton.Visibility = DefaultView ? Visibility.Collapsed : Visibility.Visible;
        if (invalid)
        {
            Rows.ItemsSource = null;
            EmptyText.Visibility = Visibility.Visible;
            EmptyText.Text = L.Instance["cashier.invalid_period"];
            CountText.Text = "";
            PageText.Text = "";
            PreviousButton.IsEnabled = NextButton.IsEnabled = false;
            return;
        }
        var result = ShiftHistory.Read(new ShiftHistory.Filter(
            SearchBox.Text, SelectedCashier,
            FromDate.SelectedDate is { } from ? from.Date.ToUniversalTime() : null,
            ToDate.SelectedDate is { } to && to.Date < DateTime.MaxValue.Date ? to.Date.AddDays(1).ToUniversalTime() : null,
            _filter, _page));
        // Adopts the page Read returns, so the page text and buttons below follow the returned
        // page, not the requested one.
        _page = result.Page;
        Rows.ItemsSource = result.Rows.Select(Map).ToList();
        EmptyText.Visibility = result.Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Picks the empty message: no history at all when Total is 0, "no recent" in the default
        // view, otherwise "no results" for the user's filters.
        EmptyText.Text = L.Instance[result.Total == 0 ? "cashier.no_history" : DefaultView ? "cashier.no_recent" : "cashier.no_results"];
        PendingBadge.Visibility = result.Pending > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Counts pending shifts outside the period. For example, Pending 5 with PendingInPeriod 3
        // gives the text that mentions 2 outside.
        var outside = result.Pending - result.PendingInPeriod;
        PendingText.Text = outside > 0
            ? L.Instance.T("cashier.pending_count_outside", ("count", result.Pending), ("outside", outside))
            : L.Instance.T("cashier.pending_count", ("count", result.Pending));
        CountText.Text = L.Instance.T("cashier.result_count", ("shown", result.Rows.Count), ("total", result.Matching));
        // The page is shown 1-based. For example, Page 1 with 3 pages reads as page 2 of 3 and
        // enables both buttons.
        PageText.Text = L.Instance.T("cashier.page", ("current", result.Page + 1), ("total", result.Pages));
        PreviousButton.IsEnabled = result.Page > 0;
        NextButton.IsEnabled = result.Page + 1 < result.Pages;
    }

    /// <summary>
    /// The page reset happens even during programmatic clears, so the debounced render always
    /// starts from the first page.
    /// </summary>
    private void Search_TextChanged(object sender, TextChangedEventArgs e) { _page = 0; if (_loaded && !_updating) { _searchDelay.Stop(); _searchDelay.Start(); } }
    /// <summary>
    /// Checked fires for the newly checked button, whose Tag becomes the filter. During Reset,
    /// RenderHistory returns early because _updating is set.
    /// </summary>
    private void Filter_Checked(object sender, RoutedEventArgs e) { if (sender is RadioButton { Tag: string f }) _filter = f; _page = 0; RenderHistory(); }
    private void Cashier_Changed(object sender, SelectionChangedEventArgs e) { if (!_updating) { _page = 0; RenderHistory(); } }
    private void Dates_Changed(object sender, SelectionChangedEventArgs e) { if (!_updating) { _page = 0; RenderHistory(); } }
    /// <summary>
    /// There is no bounds check here; the IsEnabled values RenderHistory sets keep these clicks
    /// within the page range.
    /// </summary>
    private void Previous_Click(object sender, RoutedEventArgs e) { _page--; RenderHistory(); }
    private void Next_Click(object sender, RoutedEventArgs e) { _page++; RenderHistory(); }
    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        _searchDelay.Stop();
        // Every control change below raises a handler; the flag stops those handlers from
        // rendering, and one render follows at the end.
        _updating = true;
        SearchBox.Clear();
        // force replaces any user dates with the last seven days and records that period as the
        // new default.
        ApplyDefaultPeriod(force: true);
        CashierFilter.SelectedIndex = 0;
        AllFilter.IsChecked = true;
        _filter = "all";
        _page = 0;
        _updating = false;
        RenderHistory();
        SearchBox.Focus();
    }
    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private void ApplyDefaultPeriod(bool force)
    {
        var period = ShiftHistory.LastDays(DateTime.Today, 7);
        // Preserve an exact period chosen by the cashier when the shell is active
        // or when History is rendered again after a shift action.
        var userPeriod = _defaultPeriod is { } expected
            && FromDate.SelectedDate == expected.From
            && ToDate.SelectedDate == expected.To;
        // Reset may move the period to today; later reloads must still not override
        // an explicit choice made after the deliberate reset.
        if (!force && !userPeriod) return;
        // Saves and restores the caller's flag, so a call from Reset, which already set it, does
        // not clear it early. Setting the pickers raises Dates_Changed, which must not render a
        // half-set period.
        var updating = _updating;
        _updating = true;
        FromDate.SelectedDate = period.From;
        ToDate.SelectedDate = period.To;
        // Recording the period lets later calls and DefaultView tell whether the pickers still
        // show it.
        _defaultPeriod = period;
        _updating = updating;
    }

    /// <summary>
    /// True only for an empty search, status "all", all cashiers and dates exactly equal to the
    /// recorded default; Reset is hidden in that case.
    /// </summary>
    private bool DefaultView => SearchBox.Text.Length == 0 && _filter == "all" && !SelectedCashier.HasValue
        && _defaultPeriod is { } period && FromDate.SelectedDate == period.From && ToDate.SelectedDate == period.To;

    private void Details_Changed(object sender, RoutedEventArgs e)
    {
        if (DetailsPanel is not null)
            DetailsPanel.Visibility = DetailsToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }
    private void CurrentReport_Click(object sender, RoutedEventArgs e) { if (_currentBox is not null) OpenReport(_currentBox.LocalId); }

    private void Content_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (Rows is null) return;
        // Below 860 px of content width, the list drops its GridView and horizontal scrolling and
        // the metric cards rearrange.
        var compact = PageContent.ActualWidth < 860;
        Rows.Tag = compact ? "compact" : "table";
        Rows.View = compact ? null : (GridView)FindResource("Cashier.Table");
        ScrollViewer.SetHorizontalScrollBarVisibility(Rows, compact ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto);
        // Widths are written to the shared resource columns even in compact mode, so they are
        // already right when the table returns.
        var columns = ((GridView)FindResource("Cashier.Table")).Columns;
        double[] fixedWidths = [170, 128, 118, 118, 128, 112, 100, 108, 74];
        double[] ratios = [0.26, 0.09, 0.09, 0.09, 0.10, 0.09, 0.09, 0.11, 0.08];
        // Leave a few pixels free at every width so WPF never withdraws the
        // vertical scrollbar and temporarily adds a horizontal one during resize.
        var extra = Math.Max(0d, PageContent.ActualWidth - 38 - columns[0].Width - fixedWidths.Sum());
        // Column 0 keeps its own width; the nine columns after it each get a fixed width plus a
        // share of the extra.
        for (var i = 0; i < fixedWidths.Length; i++) columns[i + 1].Width = fixedWidths[i] + extra * ratios[i];
        Border[] cards = [ExpectedCard, SalesCard, CashCard, NetworkCard, CountCard];
        // The wide layout needs five equal columns, so the sixth is collapsed there;
        // the compact layout spreads its two rows of cards over all six columns.
        for (var i = 0; i < MetricGrid.ColumnDefinitions.Count; i++)
            MetricGrid.ColumnDefinitions[i].Width = i == 5 && !compact
                ? new GridLength(0)
                : new GridLength(1, GridUnitType.Star);
        // In compact mode, cards 0 to 2 take row 0 at columns 0, 2 and 4 with span 2, and cards 3
        // and 4 take row 1 at columns 0 and 3 with span 3. In the wide layout each card takes
        // column i, span 1.
        for (var i = 0; i < cards.Length; i++)
        {
            Grid.SetRow(cards[i], compact && i >= 3 ? 1 : 0);
            Grid.SetColumn(cards[i], compact ? (i < 3 ? i * 2 : (i - 3) * 3) : i);
            Grid.SetColumnSpan(cards[i], compact ? (i < 3 ? 2 : 3) : 1);
        }
        // In compact mode the network and count cards place label and amount side by side with
        // capped amount widths, keeping the second card row short.
        NetworkMetric.Orientation = CountMetric.Orientation = compact ? Orientation.Horizontal : Orientation.Vertical;
        NetworkLabel.VerticalAlignment = CountLabel.VerticalAlignment = VerticalAlignment.Center;
        NetworkLabel.Margin = CountLabel.Margin = compact ? new Thickness(0, 0, 8, 0) : new Thickness(0);
        NetworkAmount.Margin = CountAmount.Margin = compact ? new Thickness(0) : new Thickness(0, 5, 0, 0);
        NetworkAmount.Height = CountAmount.Height = compact ? 25 : 29;
        NetworkAmount.MaxWidth = compact ? 140 : double.PositiveInfinity;
        CountAmount.MaxWidth = compact ? 80 : double.PositiveInfinity;
        NetworkCard.Padding = CountCard.Padding = compact ? new Thickness(12, 8, 12, 8) : new Thickness(14, 12, 14, 12);
        BreakdownGrid.Columns = compact ? 3 : 5;
        // In compact mode the action buttons move below the details across both columns; in the
        // wide layout they sit beside them.
        Grid.SetRow(CurrentActions, compact ? 1 : 0);
        Grid.SetColumn(CurrentActions, compact ? 0 : 1);
        Grid.SetColumnSpan(CurrentActions, compact ? 2 : 1);
        CurrentActions.Margin = compact ? new Thickness(0, 10, 0, 0) : new Thickness(0);
    }

    private ShiftRowVm Map(CashierBox b)
    {
        // Uses the same totals as the current panel, so a row and the live metrics agree for the
        // same box.
        var t = ShiftService.Totals(b);
        // Status 1 shows as open and 3 as parked; any other value shows as closed.
        var (state, stateBg, stateInk) = b.Status switch
        {
            1 => ("sales.shift_open", "Brush.SuccessSoft", "Brush.SuccessInk"),
            3 => ("cashier.parked", "Brush.WarnSoft", "Brush.WarnInk"),
            _ => ("sales.shift_closed", "Brush.SurfaceHover", "Brush.InkMuted"),
        };
        // Any sync status other than "synced" or "failed", including null, shows as queued.
        var (sync, syncBg, syncInk) = b.SyncStatus switch
        {
            "synced" => ("sales.sync_synced", "Brush.SuccessSoft", "Brush.SuccessInk"),
            "failed" => ("sales.sync_failed", "Brush.DangerSoft", "Brush.DangerInk"),
            _ => ("sales.sync_queued", "Brush.WarnSoft", "Brush.WarnInk"),
        };
        var variance = b.Variance;
        return new ShiftRowVm
        {
            LocalId = b.LocalId,
            Number = b.LocalId.ToString(CultureInfo.InvariantCulture),
            Owner = Owner(b.UserId),
            Period = $"{Stamp(b.OpenedAt)}" + (b.ClosedAt is { } closed ? $"  –  {Stamp(closed)}" : ""),
            ReportName = $"{L.Instance["cashier.view_report"]} #{b.LocalId}",
            OpeningBalance = Money(t.StartAmount),
            Cash = Money(t.Cash),
            Network = Money(t.Network),
            Sales = Money(t.Sales),
            Variance = variance is { } v ? $"{(v > 0 ? "+" : "")}{Money(v)}" : "—",
            VarianceInk = Res(variance is null ? "Brush.InkFaint" : variance.Value < 0 ? "Brush.DangerInk" : variance.Value > 0 ? "Brush.WarnInk" : "Brush.SuccessInk"),
            State = L.Instance[state], StateBg = Res(stateBg), StateInk = Res(stateInk),
            Sync = L.Instance[sync], SyncBg = Res(syncBg), SyncInk = Res(syncInk),
        };
    }

    /// <summary>
    /// The row's report button carries the box LocalId in its Tag.
    /// </summary>
    private void Row_Click(object sender, RoutedEventArgs e) { if (sender is Button { Tag: long id }) OpenReport(id); }

    private void Rows_Click(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element. Reaching a Button first means that button's own
        // handler runs, so the report is not opened twice; otherwise the first item holding a row
        // opens its report.
        for (DependencyObject? source = e.OriginalSource as DependencyObject; source is not null; source = System.Windows.Media.VisualTreeHelper.GetParent(source))
        {
            if (source is Button) return;
            if (source is ListViewItem { Content: ShiftRowVm row })
            {
                OpenReport(row.LocalId);
                return;
            }
        }
    }

    private void Rows_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Rows.SelectedItem is not ShiftRowVm row) return;
        // Marking the key handled stops Enter from being processed further by the list.
        e.Handled = true;
        OpenReport(row.LocalId);
    }

    private void OpenReport(long id)
    {
        var (storeId, branchId) = DeviceScope.Resolve();
        using var db = PosDatabase.Open();
        // Reads the box again by LocalId within the current store and branch, so an id from
        // another scope opens nothing. Nothing opens while another modal is open either.
        var shift = db.CashierBoxes.AsNoTracking().FirstOrDefault(b => b.LocalId == id && b.StoreId == storeId && b.BranchId == branchId);
        var store = DeviceScope.ActiveStore();
        if (shift is null || store is null || ModalService.IsOpen) return;
        ModalService.Open(new ShiftReport(shift, store, _currency), "sales.shift_summary_title",
            Controls.ModalSize.Lg, subtitle: "#" + id.ToString(CultureInfo.InvariantCulture));
    }

    private void Movements_Click(object sender, RoutedEventArgs e) => ShowShiftSection(1);
    private void Settlement_Click(object sender, RoutedEventArgs e) => ShowShiftSection(2);

    private void ShowShiftSection(int section)
    {
        var user = Session.Current();
        var box = user is null ? null : ShiftService.Current(user.Id);
        // If the shift has closed since the buttons were drawn, or a modal is already open, the
        // view refreshes instead so the buttons match the actual state.
        if (box is null || ModalService.IsOpen)
        {
            Reload();
            return;
        }

        var panel = new ShiftPanel(box, _currency, App.PreviewCashier);
        var shell = ModalService.Open(new ModalShell
        {
            Content = panel,
            TitleKey = "shift.manage",
            Size = Controls.ModalSize.Expanded,
            ScrollContent = false,
            Footer = panel.CreateFooter(),
        });
        // Section 1 is chosen by Movements_Click and 2 by Settlement_Click.
        panel.SelectSection(section);
        panel.Notified += (_, message) => { Reload(); Notify.Success(message); };
        panel.Parked += (_, _) => { shell.Close(); Reload(); Notify.Success(L.Instance["sales.park_done"]); };
        // Order matters: close the modal, reload so history shows the closed box, show its report,
        // and only then try the upload. The user is non-null here because a box was found for
        // them.
        panel.Closed += async (_, closed) =>
        {
            shell.Close();
            Reload();
            OpenReport(closed.LocalId);
            Notify.Success(L.Instance["sales.shift_closed_done"]);
            try
            {
                // Close is already committed locally. Never ask the cashier to
                // retry the closure when the final upload fails; the shift keeps
                // a failed sync status and History offers a local detail review.
                await new ShiftService(new AlvirelApi { Token = user.ApiToken }).FlushClosedAsync(user);
                // Reloads again after the upload, only while still loaded, so history picks up the
                // new sync status.
                if (_loaded) Reload();
            }
            catch (Exception ex)
            {
                // Only the exception's type name is written to the trace.
                System.Diagnostics.Trace.WriteLine("Cashier shift sync: " + ex.GetType().Name);
            }
        };
    }

    private void OpenShift_Click(object sender, RoutedEventArgs e)
    {
        var user = Session.Current();
        if (user is null || ModalService.IsOpen) return;
        // If a shift was opened elsewhere meanwhile, the view only refreshes.
        if (ShiftService.Current(user.Id) is not null) { Reload(); return; }

        var parked = ShiftService.ParkedBox(user.Id);
        var content = new ShiftOpen();
        // In resume mode the parked cash is shown, with 0 when none was recorded.
        if (parked is not null) content.ShowResume(parked.ParkedCash ?? 0, _currency);
        var confirm = new Button
        {
            Style = (Style)FindResource("Btn.Primary"),
            Content = L.Instance[parked is null ? "sales.open_shift" : "sales.resume_shift"],
            Height = 44, MinWidth = 160,
            IsEnabled = !App.PreviewCashier,
        };
        var shell = ModalService.Open(new ModalShell
        {
            Content = content,
            TitleKey = parked is null ? "sales.open_shift" : "sales.resume_shift",
            Size = Controls.ModalSize.Sm,
            Footer = confirm,
            InitialFocus = content.AmountBox,
        });
        // busy and the disabled button together block a second confirm while the awaited open is
        // still running.
        var busy = false;
        confirm.Click += async (_, _) =>
        {
            if (busy) return;
            // Only digits and a decimal point are accepted, read with the invariant culture:
            // "150.50" parses, while "1,500" and "-5" fail and show the required-amount error.
            if (!decimal.TryParse(content.AmountBox.Text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) || amount < 0)
            {
                content.ShowError(L.Instance["sales.amount_required"]);
                return;
            }
            busy = true;
            confirm.IsEnabled = false;
            // The modal cannot be dismissed while a save is running; the finally block restores
            // this.
            shell.Dismissible = false;
            content.ShowError(null);
            try
            {
                if (parked is not null)
                {
                    // Resume is synchronous. A null result shows the no-shift error and leaves the
                    // modal open.
                    var resumed = ShiftService.Resume(parked, amount);
                    if (resumed is null) { content.ShowError(L.Instance["sales.no_shift"]); return; }
                    shell.Close();
                    Reload();
                    // A nonzero resume variance produces a warning that includes the amount;
                    // otherwise a plain success message is shown.
                    if (resumed.ResumeVariance is { } r && r != 0) Notify.Warn(L.Instance["sales.resume_done"] + " · " + L.Instance["sales.variance"] + " " + Money(r));
                    else Notify.Success(L.Instance["sales.resume_done"]);
                    return;
                }
                var result = await new ShiftService(new AlvirelApi { Token = user.ApiToken }).OpenAsync(user, amount);
                // When the server already has an open box, the modal stays open with a message
                // naming that box id, and nothing is closed.
                if (result.Outcome == ShiftService.OpenOutcome.ServerOpenAdopted)
                {
                    content.ShowError(L.Instance.T("sales.shift_server_open", ("id", result.ServerBoxId.ToString(CultureInfo.InvariantCulture))));
                    return;
                }
                if (result.Box is null) { content.ShowError(L.Instance["sales.no_shift"]); return; }
                shell.Close();
                Reload();
            }
            catch (Exception ex) when (ex is DbUpdateException or Microsoft.Data.Sqlite.SqliteException or System.Net.Http.HttpRequestException)
            {
                content.ShowError(L.Instance["shift.save_failed"]);
            }
            finally
            {
                // Runs on every path, including after the shell has closed, so a failed or adopted
                // attempt can be confirmed again.
                busy = false;
                confirm.IsEnabled = true;
                shell.Dismissible = true;
            }
        };
    }

    /// <summary>
    /// An empty name is treated like a missing one, and the unknown-user text shows the id.
    /// </summary>
    private string Owner(long id) => _owners.GetValueOrDefault(id) is { Length: > 0 } owner ? owner : L.Instance.T("cashier.unknown_user", ("id", id));
    /// <summary>
    /// Formats with two decimals and invariant group separators, so 1234.5 becomes "1,234.50",
    /// followed by a space and the currency code when one is set.
    /// </summary>
    private string Money(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture) + (_currency.Length > 0 ? " " + _currency : "");
    /// <summary>
    /// Converts to local time before formatting; null becomes a dash.
    /// </summary>
    private static string Stamp(DateTime? value) => value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "—";
    /// <summary>
    /// Falls back to gray when the key is missing or does not hold a brush.
    /// </summary>
    private System.Windows.Media.Brush Res(string key) => TryFindResource(key) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
}
