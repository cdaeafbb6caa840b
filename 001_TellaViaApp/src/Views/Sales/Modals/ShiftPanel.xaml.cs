/*
 * Runs the workspace for one cashier shift, split into summary, movements and settlement sections;
 * the checked tab's Tag gives the section index in _section. Render reloads the shift row unless
 * in preview, asks ShiftService for totals, cash movements and invoices, and rebuilds the totals,
 * payments and activity lists; it runs at construction and on every 30-second tick while loaded.
 * Deposits and expenses go through TrySaveMovement, which holds _busy and disables the movement
 * buttons around the service call. The host must call CreateFooter to get the commit row; until
 * then RefreshFooter returns at once. The commit button calls CommitPark or CommitClose, and
 * results go out through Closed, Parked, Notified and CanCommitChanged; in preview mode fixed
 * sample values take the place of each ShiftService and database call.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TellaVia.App.Localization;
using TellaVia.Core.Auth;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Sales;
using Microsoft.EntityFrameworkCore;

namespace TellaVia.App.Views.Sales.Modals;

/// <summary>
/// Single task-oriented workspace for the open shift. The persisted shape is deliberately unchanged:
/// opening remains on CashierBox, money movements on PosExpense, and settlement on CashierBox.
/// The panel only separates completed facts, money movement and closing into distinct views, and
/// exposes closing through the modal footer so the action cannot be mistaken for a detail.
/// </summary>
public partial class ShiftPanel : UserControl
{
    /// <summary>
    /// Up to seven integer digits, then optionally a dot with up to two fraction digits; "", "."
    /// and "12." match, while "1.234" and "1,000" do not. Keystrokes, pastes, keypad input, the
    /// projection and the commit button are all checked against it.
    /// </summary>
    private static readonly Regex Allowed = new(@"^\d{0,7}(\.\d{0,2})?$", RegexOptions.Compiled);
    private readonly string _currency;
    /// <summary>
    /// Each tick re-renders, so the shift duration and any totals written elsewhere stay current;
    /// Loaded and Unloaded start and stop it.
    /// </summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Replaced on each reload and after successful saves; rows are matched by LocalId, so that key
    /// must stay stable.
    /// </summary>
    private CashierBox _box;
    /// <summary>
    /// Both stay null until CreateFooter runs, and RefreshFooter checks for that.
    /// </summary>
    private Button _commitButton;
    private TextBlock _footerHint;
    /// <summary>
    /// True while a save or close is running; click handlers return early and the commit button is
    /// disabled while it holds.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Expected cash from the last Render, used as the base for the movement projection and the
    /// success message.
    /// </summary>
    private decimal _movementExpected;
    private readonly bool _preview;
    /// <summary>
    /// 0 = summary, 1 = movements, 2 = settlement, parsed from the tab's Tag.
    /// </summary>
    private int _section;

    public ShiftPanel(CashierBox box, string currency, bool preview = false)
    {
        InitializeComponent();
        _box = box;
        _currency = currency;
        _preview = preview;
        // Pastes into the three amount boxes pass through the same Allowed check as typed keys.
        foreach (var input in new[] { CashInBox, ExpenseAmount, CountedBox })
            DataObject.AddPastingHandler(input, Numeric_Pasting);
        // These defaults decide the initial action, movement kind and section; the Checked
        // handlers guard against controls that are not built yet.
        CloseChoice.IsChecked = true;
        DepositChoice.IsChecked = true;
        SummaryTab.IsChecked = true;
        _refresh.Tick += (_, _) => Render();
        Loaded += (_, _) => _refresh.Start();
        Unloaded += (_, _) => _refresh.Stop();
        // Runs before CreateFooter, so the RefreshFooter calls inside it do nothing on this first
        // pass.
        Render();
    }

    /// <summary>
    /// Closed carries the box returned by ShiftService.Close; Notified carries already-localized
    /// text for the host to show.
    /// </summary>
    public event EventHandler<CashierBox>? Closed;
    public event EventHandler<string>? Notified;

    /// <summary>Reloads the shift and recomputes all totals and live difference.</summary>
    private void Render()
    {
        // Display-only enrichment. Shift data is rendered first and missing names never block it.
        if (!_preview)
            using (var db = PosDatabase.Open())
            {
                // If the row cannot be found, the previous copy stays in use instead of clearing
                // the panel.
                _box = db.CashierBoxes.AsNoTracking().FirstOrDefault(b => b.LocalId == _box.LocalId) ?? _box;
                var user = db.PosUsers.AsNoTracking().FirstOrDefault(u => u.Id == _box.UserId);
                var branch = db.Branches.AsNoTracking().FirstOrDefault(b => b.BranchId == _box.BranchId);
                // Only non-blank names are joined, so a missing user or branch leaves just the
                // other name; if both are missing the text is empty and is replaced just below.
                IdentityText.Text = string.Join(" · ", new[] { user?.Name, branch?.Name }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
            }
        else
            IdentityText.Text = L.Instance.Language == "ar" ? "أحمد · الفرع الرئيسي" : "Ahmed · Main branch";
        if (IdentityText.Text.Length == 0) IdentityText.Text = L.Instance["sales.cashier"];

        // Status 1 is treated as open; any other value shows the inactive badge and disables both
        // movement buttons.
        var open = _box.Status == 1;
        StateText.Text = L.Instance[open ? "sales.shift_open" : "shift.inactive"];
        StateText.Foreground = Res(open ? "Brush.SuccessInk" : "Brush.WarnInk");
        StateBadge.Background = Res(open ? "Brush.SuccessSoft" : "Brush.WarnSoft");
        CashInBtn.IsEnabled = ExpenseBtn.IsEnabled = open && !_busy;
        // A missing OpenedAt gives a zero duration and shows "—" as the time.
        var opened = _box.OpenedAt ?? DateTime.UtcNow;
        var duration = DateTime.UtcNow - opened;
        // Hours come from TotalHours, so a 27-hour shift shows 27:05, not 3:05; negative durations
        // are clamped to 0.
        TimeText.Text = $"{L.Instance["sales.opened_at"]}: {_box.OpenedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "—"} · " +
            $"{L.Instance["shift.duration"]}: {Math.Max(0, (int)duration.TotalHours).ToString(CultureInfo.InvariantCulture)}:" +
            $"{Math.Max(0, duration.Minutes).ToString("00", CultureInfo.InvariantCulture)}";

        var t = Totals();
        ExpectedText.Text = SettlementExpectedText.Text = Money(t.Expected);
        // Must be stored before RefreshMovementProjection, which reads it as the base.
        _movementExpected = t.Expected;
        MovementExpectedText.Text = Money(t.Expected);
        MovementDepositsText.Text = "+" + Money(t.CashIn);
        MovementExpensesText.Text = "−" + Money(t.ExpensesTotal);
        RefreshMovementProjection();
        SalesText.Text = Money(t.Sales);
        InvoicesText.Text = t.InvoiceCount.ToString(CultureInfo.InvariantCulture);

        // Row appends, so without clearing, each 30-second tick would add duplicate rows.
        TotalsPanel.Children.Clear();
        PaymentsPanel.Children.Clear();
        // With the preview totals, 500 + 200 + 1000 − 75 = 1625, which matches the Expected row
        // shown below them.
        Row("sales.opening_cash", t.StartAmount);
        Row("sales.cash_in", t.CashIn);
        Row("sales.cash_sales", t.Cash);
        Row("sales.expenses", t.ExpensesTotal, danger: true);
        Divider();
        Row("sales.expected_cash", t.Expected, bold: true, brand: true);
        // Cash sales appear in both lists: once as part of the drawer, once among payment methods.
        Row("sales.cash_sales", t.Cash, target: PaymentsPanel);
        Row("sales.network", t.Network, target: PaymentsPanel);
        Row("sales.transfer", t.Bank, target: PaymentsPanel);
        Row("sales.tax", t.Tax, target: PaymentsPanel);
        Row("sales.total_sales", t.Sales, bold: true, target: PaymentsPanel);
        RenderActivity();

        // Work performed offline (yesterday, no network) shows up here, next to the closing numbers.
        var invoices = _preview ? null : ShiftService.ReportInvoices(_box);
        // Counts invoices not yet synced; in preview the count is fixed at 2.
        var pending = _preview ? 2 : invoices.Count(i => !i.Synced);
        SyncHint.Text = (pending == 0 ? L.Instance["shift.all_synced"] : $"{L.Instance["shift.pending_sync"]} {pending.ToString(CultureInfo.InvariantCulture)}") +
            $"\n{L.Instance["shift.offline_close"]}";

        // Totals may have changed, so the counted-vs-expected difference is recomputed.
        UpdateVariance();
    }

    /// <summary>
    /// Label in a stretching column and amount in an auto-sized one; danger colour wins over brand;
    /// rows go to TotalsPanel unless a target is given.
    /// </summary>
    private void Row(string key, decimal value, bool bold = false, bool brand = false, bool danger = false,
        StackPanel? target = null)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new TextBlock { Text = L.Instance[key], FontSize = 12.5,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = Res(bold ? "Brush.Ink" : "Brush.InkMuted") };
        // The amount is forced left-to-right so digits and signs keep their order in an Arabic
        // right-to-left layout.
        var amount = new TextBlock { Text = Money(value), FontSize = bold ? 14 : 12.5,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            FlowDirection = FlowDirection.LeftToRight,
            Foreground = Res(danger ? "Brush.Danger" : brand ? "Brush.BrandInk" : "Brush.Ink") };
        Grid.SetColumn(label, 0);
        Grid.SetColumn(amount, 1);
        grid.Children.Add(label);
        grid.Children.Add(amount);
        (target ?? TotalsPanel).Children.Add(grid);
    }

    /// <summary>
    /// Same two-column layout as Row but for a whole number, always added to TotalsPanel.
    /// </summary>
    private void Count(string key, int value)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new TextBlock { Text = L.Instance[key], FontSize = 12.5, Foreground = Res("Brush.InkMuted") };
        var amount = new TextBlock { Text = value.ToString(CultureInfo.InvariantCulture), FontSize = 12.5,
            FlowDirection = FlowDirection.LeftToRight, Foreground = Res("Brush.Ink") };
        Grid.SetColumn(label, 0); Grid.SetColumn(amount, 1);
        grid.Children.Add(label); grid.Children.Add(amount);
        TotalsPanel.Children.Add(grid);
    }

    private void Divider() => TotalsPanel.Children.Add(new Border
    {
        Height = 1, Background = Res("Brush.Line"), Margin = new Thickness(0, 6, 0, 10)
    });

    /// <summary>
    /// Each keystroke in the count box updates the difference and the footer.
    /// </summary>
    private void Counted_TextChanged(object sender, TextChangedEventArgs e) => UpdateVariance();

    /// <summary>
    /// The reason text affects whether the commit button is enabled.
    /// </summary>
    private void Reason_TextChanged(object sender, TextChangedEventArgs e) => RefreshFooter();

    /// <summary>
    /// Live expected-vs-counted difference. Shortage is danger, surplus warn, exact equality neutral;
    /// financial state never relies on colour alone because the label is always rendered.
    /// </summary>
    private void UpdateVariance()
    {
        // This can run while XAML is still loading, before VarianceBox exists.
        if (VarianceBox == null) return;
        var text = CountedBox.Text.Trim();
        // NumberStyles.Any accepts signs and separators, so a negative count still reports as
        // valid here; Counted and the footer also require a value of zero or more.
        var valid = text.Length > 0 && decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out _);
        CanCommitChanged?.Invoke(this, valid && !_busy);
        // With no usable count, the difference and the reason are both hidden.
        if (!valid) { VarianceBox.Visibility = Visibility.Collapsed; ReasonPanel.Visibility = Visibility.Collapsed; RefreshFooter(); return; }
        var counted = decimal.Parse(text, NumberStyles.Any, CultureInfo.InvariantCulture);
        var expected = Totals().Expected;
        // Rounded to cents; e.g. counted 1610 against expected 1625 gives −15.00, a shortage.
        var diff = Math.Round(counted - expected, 2);
        var (key, fg, bg) = diff < 0 ? ("sales.shortage", "Brush.DangerInk", "Brush.DangerSoft")
            : diff > 0 ? ("sales.surplus", "Brush.WarnInk", "Brush.WarnSoft")
            : ("sales.balanced", "Brush.SuccessInk", "Brush.SuccessSoft");
        // Money already prints the minus for shortages, so only surpluses get an explicit "+".
        var sign = diff > 0 ? "+" + Money(diff) : Money(diff);
        // A balanced count shows only the label, with no amount.
        VarianceText.Text = $"{L.Instance[key]}   {(diff == 0 ? "" : sign)}";
        VarianceText.Foreground = Res(fg);
        VarianceBox.Background = Res(bg);
        VarianceBox.Visibility = Visibility.Visible;
        // The reason is required to close short/over, but "Park for later" supersedes it below.
        ReasonPanel.Visibility = diff != 0 && ParkChoice.IsChecked != true
            ? Visibility.Visible : Visibility.Collapsed;
        // The reason panel's visibility feeds the commit button's enabled state.
        RefreshFooter();
    }

    /// <summary>Records a deposit/refill through AddCash. No closing actions are shown and focus remains here.</summary>
    private void CashIn_Click(object sender, RoutedEventArgs e)
    {
        // Guards against double clicks during a save and against writes in preview.
        if (_busy || _preview) return;
        var amount = Parse(CashInBox.Text);
        // Parse returns 0 for blank, invalid or non-positive input, so all of those land here.
        if (amount <= 0) { ShowError("sales.amount_required"); return; }
        // A false return means the failure message is already shown; a null box means no open
        // shift matched.
        if (!TrySaveMovement(() => ShiftService.AddCash(_box.LocalId, amount,
            CashInTitle.Text, Session.Current()?.Id), out var box)) return;
        if (box == null) { ShowError("sales.no_open_shift"); return; }
        _box = box;
        // Render runs before the success message so that message shows the new expected cash.
        CashInBox.Text = "0";
        CashInTitle.Clear();
        Render();
        ShowMovementSuccess("shift.deposit_saved", amount);
        Notified?.Invoke(this, L.Instance["sales.cash_in"] + "  " + Money(amount));
    }

    private void Expense_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _preview) return;
        var amount = Parse(ExpenseAmount.Text);
        var title = ExpenseTitle.Text.Trim();
        // An expense needs both a positive amount and a non-blank title.
        if (amount <= 0 || title.Length == 0) { ShowError("sales.expense_required"); return; }
        var user = Session.Current();
        if (user == null) { ShowError("sales.no_session"); return; }
        if (!TrySaveMovement(() => ShiftService.AddExpense(_box, title, amount, user.Id), out var expense)) return;
        if (expense == null) { ShowError("sales.no_open_shift"); return; }
        // AddExpense returns the expense record, not the shift, so the shift is fetched again for
        // the user; if none is found, the old copy is kept.
        var box = ShiftService.Current(user.Id);
        if (box != null) _box = box;
        ExpenseTitle.Clear();
        ExpenseAmount.Text = "0";
        Render();
        ShowMovementSuccess("shift.expense_saved", amount);
        Notified?.Invoke(this, L.Instance["sales.expenses"] + "  " + Money(amount));
    }

    // ———— count / decision footer ————
    public event EventHandler<CashierBox>? Parked;
    public event EventHandler<bool>? CanCommitChanged;

    /// <summary>
    /// Null for blank, unparseable or negative text, so zero is a valid count but −1 is not.
    /// </summary>
    private decimal? Counted => decimal.TryParse(CountedBox.Text.Trim(), NumberStyles.Any,
        CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : null;

    public void CommitClose()
    {
        if (_busy || _preview) return;
        // Closing without a count only notifies the host; no state changes.
        if (Counted is not { } counted) { Notified?.Invoke(this, L.Instance["sales.amount_required"]); return; }
        // _busy is set before the footer refresh, so the commit button is already disabled during
        // the save.
        _busy = true;
        CanCommitChanged?.Invoke(this, false);
        RefreshFooter();
        var diff = Math.Round(counted - Totals().Expected, 2);
        CashierBox box;
        try
        {
            // A reason is sent only when the count is off and the text is non-blank; a balanced
            // close passes null even if a reason was typed.
            box = ShiftService.Close(_box, counted, diff == 0 ? null : ReasonBox.Text.Trim() is { Length: > 0 } reason ? reason : null);
        }
        catch (Exception e) when (e is DbUpdateException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Nothing was closed, so the panel is freed for another try.
            _busy = false;
            RefreshFooter();
            Notified?.Invoke(this, L.Instance["shift.save_failed"]);
            return;
        }
        // On success the panel leaves any further state to the host, which gets the closed box.
        _busy = false;
        Closed?.Invoke(this, box);
    }

    public void CommitPark()
    {
        if (_busy || _preview) return;
        if (Counted is not { } counted) { Notified?.Invoke(this, L.Instance["sales.amount_required"]); return; }
        // Park returns null when there is no open shift to park.
        var box = ShiftService.Park(_box, counted);
        if (box == null) { Notified?.Invoke(this, L.Instance["sales.no_open_shift"]); return; }
        Parked?.Invoke(this, box);
    }

    /// <summary>Footer for the hosting modal.</summary>
    public FrameworkElement CreateFooter()
    {
        // The hint takes the stretching column; the commit and movement buttons share the auto
        // column, and only one of them is shown at a time.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _footerHint = new TextBlock { Foreground = Res("Brush.InkMuted"), TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0), FontSize = 12 };
        _commitButton = new Button { Style = (Style)FindResource("Btn.Primary"), Height = 44, MinWidth = 150 };
        // The park choice is read at click time, so switching the radio buttons changes what the
        // same button does.
        _commitButton.Click += (_, _) => { if (ParkChoice.IsChecked == true) CommitPark(); else CommitClose(); };
        Grid.SetColumn(_commitButton, 1);
        row.Children.Add(_footerHint);
        row.Children.Add(_commitButton);
        // Movement buttons become modal actions while their panel is open; other sections still get their own buttons.
        foreach (var button in new[] { CashInBtn, ExpenseBtn })
        {
            // A WPF element can have only one logical parent, so each button must leave its XAML
            // panel before it joins the footer.
            if (button.Parent is Panel parent) parent.Children.Remove(button);
            button.Margin = new Thickness(0);
            Grid.SetColumn(button, 1);
            row.Children.Add(button);
        }
        // Sets the initial visibility, label and enabled state for the current section.
        RefreshFooter();
        return row;
    }

    private void RefreshFooter()
    {
        // Calls that come before CreateFooter have nothing to update.
        if (_commitButton == null || _footerHint == null) return;
        // The summary section shows no action; movements shows the deposit or expense button for
        // the chosen kind; settlement shows commit.
        CashInBtn.Visibility = _section == 1 && DepositChoice.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ExpenseBtn.Visibility = _section == 1 && ExpenseChoice.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        _commitButton.Visibility = _section == 2 ? Visibility.Visible : Visibility.Collapsed;
        _commitButton.Content = L.Instance[ParkChoice.IsChecked == true ? "sales.park_shift" : "sales.close_shift"];
        // Needs a non-negative count that also fits Allowed, e.g. "1610.5" passes but "12345678"
        // does not, a reason while the count is off, no save in progress and the shift still open.
        _commitButton.IsEnabled = Counted != null && Allowed.IsMatch(CountedBox.Text.Trim()) && !_busy && _box.Status == 1
            && (ReasonPanel.Visibility != Visibility.Visible || ReasonBox.Text.Trim().Length > 0);
        // The hint text follows the section, like the buttons.
        _footerHint.Text = L.Instance[_section == 2 ? "shift.count_before_commit"
            : _section == 1 ? "shift.movement_footer" : "shift.footer_hint"];
    }

    private void Section_Checked(object sender, RoutedEventArgs e)
    {
        // WPF can create RadioButton.Checked during InitializeComponent before the other controls exist.
        if (SummaryPanel == null || sender is not RadioButton changed) return;
        // The tab's Tag must hold the section index as invariant digit text.
        _section = int.Parse((string)changed.Tag, CultureInfo.InvariantCulture);
        SummaryPanel.Visibility = _section == 0 ? Visibility.Visible : Visibility.Collapsed;
        MovementsPanel.Visibility = _section == 1 ? Visibility.Visible : Visibility.Collapsed;
        SettlementPanel.Visibility = _section == 2 ? Visibility.Visible : Visibility.Collapsed;
        // Each section opens scrolled to the top, not at the previous section's offset.
        ContentScroll.ScrollToTop();
        RefreshFooter();
    }

    private void Action_Checked(object sender, RoutedEventArgs e)
    {
        if (ActionHint == null) return;
        ActionHint.Text = L.Instance[ParkChoice.IsChecked == true ? "sales.park_hint" : "shift.close_hint"];
        // Parking removes the need for a reason, so the difference and footer are recomputed.
        UpdateVariance();
    }

    private void MovementKind_Checked(object sender, RoutedEventArgs e)
    {
        if (DepositCard == null || ExpenseCard == null) return;
        DepositCard.Visibility = DepositChoice.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ExpenseCard.Visibility = ExpenseChoice.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // A message from an earlier save would be stale for the other kind.
        OperationMessageBox.Visibility = Visibility.Collapsed;
        RefreshMovementProjection();
        RefreshFooter();
    }

    private void MovementAmount_Changed(object sender, TextChangedEventArgs e)
    {
        if (MovementProjection == null || OperationMessageBox == null) return;
        // A new amount hides the last success or error message.
        OperationMessageBox.Visibility = Visibility.Collapsed;
        RefreshMovementProjection();
    }

    private void RefreshMovementProjection()
    {
        if (MovementProjection == null) return;
        var isDeposit = DepositChoice.IsChecked == true;
        var raw = (isDeposit ? CashInBox.Text : ExpenseAmount.Text).Trim();
        var amount = Parse(raw);
        // Shown only for a positive amount that also fits Allowed; the value is still computed
        // while hidden.
        MovementProjection.Visibility = amount > 0 && Allowed.IsMatch(raw) ? Visibility.Visible : Visibility.Collapsed;
        // From expected 1625, a 75 expense projects 1550 and a 150 deposit 1775; a result below
        // zero uses the warning colours.
        var after = _movementExpected + (isDeposit ? amount : -amount);
        MovementAfterText.Text = Money(after);
        MovementAfterText.Foreground = Res(after < 0 ? "Brush.WarnInk" : isDeposit ? "Brush.SuccessInk" : "Brush.DangerInk");
        MovementProjection.Background = Res(after < 0 ? "Brush.WarnSoft" : isDeposit ? "Brush.SuccessSoft" : "Brush.DangerSoft");
    }

    private void ShowMovementSuccess(string key, decimal amount)
    {
        // The localized text is a format string that takes the amount as {0}; the new expected
        // cash from the Render just before is added on a second line.
        OperationMessage.Text = string.Format(CultureInfo.InvariantCulture, L.Instance[key], Money(amount)) +
            "\n" + L.Instance["sales.expected_cash"] + ": " + Money(_movementExpected);
        OperationMessage.Foreground = Res("Brush.SuccessInk");
        OperationMessageBox.Background = Res("Brush.SuccessSoft");
        OperationMessageBox.Visibility = Visibility.Visible;
    }

    private void Layout_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 700 wide, the nav column collapses and the tabs become a horizontal strip above
        // the content.
        var narrow = e.NewSize.Width < 700;
        NavColumn.Width = narrow ? new GridLength(0) : new GridLength(175);
        GapColumn.Width = narrow ? new GridLength(0) : new GridLength(16);
        Grid.SetColumnSpan(NavBorder, narrow ? 3 : 1);
        Grid.SetRow(ContentScroll, narrow ? 1 : 0);
        Grid.SetColumn(ContentScroll, narrow ? 0 : 2);
        Grid.SetColumnSpan(ContentScroll, narrow ? 3 : 1);
        Grid.SetRowSpan(ContentScroll, narrow ? 1 : 2);
        Navigation.Orientation = narrow ? Orientation.Horizontal : Orientation.Vertical;
        // Every child of Navigation is cast to RadioButton; NaN width lets each tab size to its
        // content.
        foreach (RadioButton tab in Navigation.Children)
            tab.Width = narrow ? double.NaN : 161;
        // Below 460 wide, the cards stack in one column.
        SummaryCards.Columns = e.NewSize.Width < 460 ? 1 : 3;
        MovementCards.Columns = e.NewSize.Width < 460 ? 1 : 3;
        MovementChoices.Columns = e.NewSize.Width < 460 ? 1 : 2;
    }

    private void CountGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 600 wide, the keypad moves under the count details instead of sitting beside them.
        var narrow = e.NewSize.Width < 600;
        CountGap.Width = new GridLength(narrow ? 0 : 24);
        KeypadColumn.Width = new GridLength(narrow ? 0 : 288);
        Grid.SetColumnSpan(CountDetails, narrow ? 3 : 1);
        Grid.SetRow(CountKeypad, narrow ? 1 : 0);
        Grid.SetColumn(CountKeypad, narrow ? 0 : 2);
        Grid.SetColumnSpan(CountKeypad, narrow ? 3 : 1);
        CountKeypad.Margin = narrow ? new Thickness(0, 18, 0, 0) : new Thickness(0);
    }

    private void CountKey_Click(object sender, RoutedEventArgs e)
    {
        // Each key's Tag holds the text it inserts.
        if (sender is not Button { Tag: string token }) return;
        var start = CountedBox.SelectionStart;
        // The token replaces any selected text, as typing would.
        var replaced = CountedBox.Text.Remove(start, CountedBox.SelectionLength);
        // A leading "." becomes "0." so the box never starts with a bare dot.
        if (token == "." && start == 0 && !replaced.Contains('.')) token = "0.";
        var candidate = replaced.Insert(start, token);
        // A key that would break Allowed is ignored; e.g. "12.34" followed by "5" stays "12.34".
        if (!Allowed.IsMatch(candidate)) return;
        CountedBox.Text = candidate;
        // The caret moves past the inserted token so keys can be pressed in sequence.
        CountedBox.Select(start + token.Length, 0);
    }

    private void CountBackspace_Click(object sender, RoutedEventArgs e)
    {
        var start = CountedBox.SelectionStart;
        var length = CountedBox.SelectionLength;
        // With nothing selected, the character before the caret is removed; at position 0 nothing
        // changes.
        if (length == 0 && start > 0) { start--; length = 1; }
        if (length > 0) CountedBox.Text = CountedBox.Text.Remove(start, length);
        CountedBox.Select(start, 0);
    }

    private void CountClear_Click(object sender, RoutedEventArgs e) => CountedBox.Clear();

    /// <summary>Authoritative current totals are delegated to the service (never recalculated here).</summary>
    private ShiftService.LiveTotals Totals()
        => _preview ? new ShiftService.LiveTotals
        {
            // Deterministic demo shift used only by the localized UI audit; no database is touched.
            StartAmount = 500m, CashIn = 200m, Cash = 1000m, Network = 345m, Bank = 230m,
            Sales = 1575m, Tax = 205.43m, InvoiceCount = 12, ExpensesTotal = 75m, Expected = 1625m,
        } : ShiftService.Totals(_box);

    /// <summary>Immutable movement records are displayed exactly as persisted; nothing is estimated.</summary>
    private void RenderActivity()
    {
        // Preview rows include one expense, one deposit and one legacy row with no time or actor.
        var records = _preview
            ? new[]
            {
                new ShiftService.CashMovement("expense", 75m, L.Instance["shift.preview_expense"], DateTime.UtcNow.AddMinutes(-20), "Ahmed"),
                new ShiftService.CashMovement("deposit", 150m, L.Instance["shift.preview_deposit"], DateTime.UtcNow.AddHours(-2), "Ahmed"),
                // Legacy aggregate row must never be displayed as one safe add/withdraw operation.
                new ShiftService.CashMovement("legacy", 50m, null, null, null),
            }
            : ShiftService.CashMovements(_box);
        // Cleared first because each Render rebuilds the list.
        ActivityPanel.Children.Clear();
        EmptyActivity.Visibility = records.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var movement in records)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Only "expense" and "legacy" are told apart; any other kind is shown as a deposit.
            var isExpense = movement.Kind == "expense";
            var kindKey = movement.Kind == "legacy"
                ? "shift.legacy_deposits"
                : isExpense ? "shift.expense" : "shift.deposit";
            var tintKey = isExpense ? "Brush.DangerSoft"
                : movement.Kind == "legacy" ? "Brush.WarnSoft" : "Brush.SuccessSoft";
            var inkKey = isExpense ? "Brush.DangerInk" : movement.Kind == "legacy" ? "Brush.WarnInk" : "Brush.SuccessInk";
            var details = new StackPanel();
            details.Children.Add(new Border
            {
                Background = Res(tintKey), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(9, 4, 9, 4), HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock { Text = L.Instance[kindKey], FontWeight = FontWeights.SemiBold,
                    Foreground = Res(inkKey), TextWrapping = TextWrapping.Wrap, FontSize = 13 }
            });
            // A blank description falls back to a hint text that depends on the kind.
            details.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(movement.Description)
                    ? L.Instance[movement.Kind == "legacy" ? "shift.legacy_hint" : "shift.no_description"] : movement.Description,
                Foreground = Res("Brush.Ink"), TextWrapping = TextWrapping.Wrap,
                FontSize = 13, Margin = new Thickness(0, 8, 0, 0)
            });
            // Time and actor lines appear only when the movement has a time; a missing actor shows
            // "—".
            if (movement.At is { } occurred)
            {
                details.Children.Add(new TextBlock
                {
                    Text = L.Instance["shift.movement_time"] + ": " +
                        occurred.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    Foreground = Res("Brush.InkMuted"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0)
                });
                details.Children.Add(new TextBlock
                {
                    Text = L.Instance["shift.movement_actor"] + ": " + (movement.Actor ?? "—"),
                    Foreground = Res("Brush.InkMuted"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0)
                });
            }
            var amount = new TextBlock
            {
                Text = (movement.Kind == "expense" ? "−" : "+") + Money(movement.Amount),
                FlowDirection = FlowDirection.LeftToRight, Foreground = Res(inkKey),
                Margin = new Thickness(16, 0, 0, 0), FontWeight = FontWeights.Bold, FontSize = 19
            };
            Grid.SetColumn(amount, 1);
            grid.Children.Add(details);
            grid.Children.Add(amount);
            ActivityPanel.Children.Add(new Border
            {
                Style = (Style)FindResource("Section"), Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 10), Child = grid
            });
        }
    }

    /// <summary>
    /// Shares the message box with ShowMovementSuccess, so each call replaces the last message.
    /// </summary>
    private void ShowError(string key)
    {
        OperationMessage.Text = L.Instance[key];
        OperationMessage.Foreground = Res("Brush.DangerInk");
        OperationMessageBox.Background = Res("Brush.DangerSoft");
        OperationMessageBox.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// True means the call finished, even if it returned null, so callers still check the result
    /// for null; false means a database error was caught and shown.
    /// </summary>
    private bool TrySaveMovement<T>(Func<T?> save, out T? result) where T : class
    {
        result = null;
        _busy = true;
        // Both buttons are disabled while the call runs, so a second click cannot save twice.
        CashInBtn.IsEnabled = ExpenseBtn.IsEnabled = false;
        try
        {
            result = save();
            return true;
        }
        catch (Exception e) when (e is DbUpdateException or Microsoft.Data.Sqlite.SqliteException)
        {
            ShowError("shift.save_failed");
            return false;
        }
        finally
        {
            // Runs on success and failure; the buttons follow the status of _box before the caller
            // replaces it.
            _busy = false;
            CashInBtn.IsEnabled = ExpenseBtn.IsEnabled = _box.Status == 1;
            RefreshFooter();
        }
    }

    private void Numeric_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // A paste without Unicode text, or onto something other than a TextBox, is cancelled.
        if (sender is not TextBox box || !e.DataObject.GetDataPresent(DataFormats.UnicodeText))
        { e.CancelCommand(); return; }
        var paste = e.DataObject.GetData(DataFormats.UnicodeText) as string ?? "";
        // The text is built as it would look after the paste; e.g. pasting "1,000" is cancelled
        // because the comma fails Allowed.
        var candidate = box.Text.Remove(box.SelectionStart, box.SelectionLength).Insert(box.SelectionStart, paste);
        if (!Allowed.IsMatch(candidate)) e.CancelCommand();
    }

    /// <summary>Programmatic section control for the binding-feedback seam and the UI audit.</summary>
    public void SelectSection(int section)
    {
        // Any value other than 0 or 1, including negatives, selects settlement.
        if (section == 0) SummaryTab.IsChecked = true;
        else if (section == 1) MovementsTab.IsChecked = true;
        else SettlementTab.IsChecked = true;
    }

    // These methods are development/review seams only; they do nothing outside preview mode.
    internal void PreviewSection(int section)
    {
        if (!_preview) return;
        SelectSection(section);
        // Against the preview expected of 1625, a count of 1610 is 15 short, so the difference and
        // reason panel appear.
        if (section >= 2) CountedBox.Text = "1610";
    }

    internal void PreviewScroll()
    {
        if (!_preview) return;
        ContentScroll.ScrollToEnd();
    }

    internal void PreviewMovement(bool expense)
    {
        if (!_preview) return;
        MovementsTab.IsChecked = true;
        ExpenseChoice.IsChecked = expense;
        // Both choices are set explicitly, so neither can stay checked from a previous call.
        DepositChoice.IsChecked = !expense;
        if (expense) { ExpenseAmount.Text = "75"; ExpenseTitle.Text = L.Instance["shift.preview_expense"]; }
        else { CashInBox.Text = "150"; CashInTitle.Text = L.Instance["shift.preview_deposit"]; }
        ContentScroll.ScrollToTop();
    }

    internal void PreviewCount(string count, bool park)
    {
        if (!_preview) return;
        // Setting both radio buttons fires Action_Checked, which updates the hint and difference
        // before the count is entered.
        ParkChoice.IsChecked = park;
        CloseChoice.IsChecked = !park;
        CountedBox.Text = count;
    }

    /// <summary>
    /// N2 with the invariant culture gives comma grouping and two decimals, e.g. 1625 becomes
    /// "1,625.00", followed by a space and the currency when one is set.
    /// </summary>
    private string Money(decimal value) =>
        value.ToString("N2", CultureInfo.InvariantCulture) + (_currency.Length > 0 ? " " + _currency : "");

    /// <summary>
    /// Returns 0 for blank, unparseable, zero or negative input, so callers treat 0 as "no amount".
    /// </summary>
    private static decimal Parse(string text) =>
        decimal.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : 0;

    /// <summary>
    /// A missing key, or a resource that is not a brush, falls back to gray instead of throwing.
    /// </summary>
    private Brush Res(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;

    /// <summary>Only decimal input: digits with at most two fraction places.</summary>
    private void Numeric_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // The keystroke is checked against the text it would produce at the selection; deletions
        // raise no text input and pastes are handled in Numeric_Pasting.
        if (sender is not TextBox box) return;
        var candidate = box.Text.Remove(box.SelectionStart, box.SelectionLength)
            .Insert(box.SelectionStart, e.Text);
        e.Handled = !Allowed.IsMatch(candidate);
    }
}
