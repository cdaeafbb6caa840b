/*
 * Shows one sales invoice inside a modal, filling the header text and status chips, the item list
 * and the totals panel from a single InvoiceService.Detail in the constructor. Open wraps the view
 * in the modal shell and asks it for footer buttons, which act on the local uuid captured at
 * construction. Print preview rebuilds the issued document from that uuid and shows it again.
 * Kitchen reprint re-sends tickets and reports problems in the feedback line. Every amount goes
 * through Money with the currency handed in, and every brush comes from resources with a gray
 * fallback.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TellaVia.App.Controls;
using TellaVia.App.Localization;
using TellaVia.App.Media;
using TellaVia.App.Printing;
using TellaVia.Core.Printing;
using TellaVia.Core.Sales;

namespace TellaVia.App.Views.Sales.Modals;

/// <summary>
/// One-invoice viewer. Builds the header, item table and totals breakdown, with Print-preview
/// (reprint) re-opening the printed-invoice modal against the same local row. The Badges wrap panel
/// gets one `Badge` chip appended per active status — kind (Quote/Draft), sync and ZATCA.
/// </summary>
public partial class InvoiceDetail : UserControl
{
    /// <summary>
    /// Appended after every formatted amount; an empty value means amounts show without a suffix.
    /// </summary>
    private readonly string _currency;
    /// <summary>
    /// Key for both footer actions: when blank, Print preview is disabled and kitchen reprint is
    /// hidden.
    /// </summary>
    private readonly string _localUuid;
    /// <summary>
    /// Both buttons are created only by BuildFooter, so they stay null until Open has run;
    /// Kitchen_Click checks for that.
    /// </summary>
    private Button? _reprint;
    private Button? _kitchen;

    public InvoiceDetail(InvoiceService.Detail detail, string currency)
    {
        InitializeComponent();
        _currency = currency;
        _localUuid = detail.LocalUuid;
        OfflineBanner.Visibility = detail.OnServer ? Visibility.Collapsed : Visibility.Visible;

        // Each render step appends to its panel instead of replacing it, so the constructor must
        // call them exactly once. The header chips appear in kind, sync, ZATCA order.
        RenderHeader(detail);
        RenderItems(detail);
        RenderTotals(detail);
    }

    /// <summary>
    /// Opens the viewer inside the themed modal shell; the shell footer gets the primary
    /// Print-preview (disabled when the row has no local uuid), the outline kitchen reprint
    /// (shown only when kitchen printing is enabled) and the ghost Close.
    /// </summary>
    public static ModalShell Open(InvoiceService.Detail detail, string currency)
    {
        var view = new InvoiceDetail(detail, currency);
        return ModalService.Open(view, "sales.invoice_no_label", ModalSize.Lg, view.BuildFooter(),
            ltr: Bidi.Ltr(detail.Number));
    }

    private FrameworkElement BuildFooter()
    {
        _reprint = new Button
        {
            Style = (Style)FindResource("Btn.Primary"),
            Content = L.Instance["print.preview"],
            MinWidth = 140,
            IsEnabled = !string.IsNullOrWhiteSpace(_localUuid),
        };
        _reprint.Click += Reprint_Click;
        AutomationProperties.SetAutomationId(_reprint, "InvoiceDetailPreview");

        // Visibility is decided once, when the footer is built, so changing the kitchen setting
        // later does not update an open viewer.
        _kitchen = new Button
        {
            Style = (Style)FindResource("Btn.Outline"),
            Content = L.Instance["kitchen.reprint"],
            Margin = new Thickness(8, 0, 0, 0),
            Visibility = !string.IsNullOrWhiteSpace(_localUuid) && KitchenSettings.Current().Enabled
                ? Visibility.Visible
                : Visibility.Collapsed,
        };
        _kitchen.Click += Kitchen_Click;
        AutomationProperties.SetAutomationId(_kitchen, "InvoiceDetailKitchen");

        var close = new Button { Style = (Style)FindResource("Btn.Ghost"), Content = L.Instance["common.close"], MinWidth = 90 };
        // Closes whichever modal is on top through ModalService rather than referring to this
        // shell.
        close.Click += (_, _) => ModalService.CloseTop();

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(_reprint);
        actions.Children.Add(_kitchen);
        // Two columns: the action buttons fill the star column at the start, and Close sits in the
        // Auto column at the far end.
        var footer = new Grid();
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(close, 1);
        footer.Children.Add(actions);
        footer.Children.Add(close);
        return footer;
    }

    private async void Reprint_Click(object sender, RoutedEventArgs e)
    {
        // When no document is found for the uuid, the click does nothing and shows no message.
        var doc = IssuedDocument.FromLocal(_localUuid);
        if (doc is not null)
            await IssueSuccess.ShowAsync(doc, automatic: false);
    }

    /// <summary>
    /// Re-sends the kitchen tickets of this invoice. Failures and empty runs show in the
    /// feedback line, success as a toast; the button is disabled while printing.
    /// </summary>
    private async void Kitchen_Click(object sender, RoutedEventArgs e)
    {
        if (_kitchen is null) return;
        // Disabled before the await so a second click cannot send tickets twice; the finally block
        // re-enables it even after an exception.
        _kitchen.IsEnabled = false;
        KitchenFeedback.Visibility = Visibility.Collapsed;
        try
        {
            var result = await KitchenPrinting.PrintAsync(_localUuid);
            // Failures take precedence over success. For example, Printed 2 with one failure shows
            // only that failure in the feedback line, with no toast. Zero printed with no failures
            // shows the nothing-to-print message.
            if (result.Failures.Count > 0)
                Report(string.Join(Environment.NewLine, result.Failures));
            else if (result.Printed == 0)
                Report(L.Instance["kitchen.nothing"]);
            else
                Notify.Success(L.Instance["kitchen.sent"]);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and their message goes to the same feedback line, so the
            // handler never throws past the async void boundary.
            App.Log("KitchenPrint", ex);
            Report(ex.Message);
        }
        finally
        {
            _kitchen.IsEnabled = true;
        }
    }

    private void RenderHeader(InvoiceService.Detail d)
    {
        // Converted to local time and formatted with invariant culture, so the date and time keep
        // Western digits and a fixed pattern in any UI language.
        var when = d.At.ToLocalTime();
        WhenText.Text = when.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " · " +
                        L.Instance["cashier.at_time"] + " " + when.ToString("HH:mm", CultureInfo.InvariantCulture);

        // Kind 2 gets the quote chip and 16 the draft chip; any other kind adds no kind chip.
        if (d.Kind == 2) Badge("sales.type_quote", "Brush.BrandSoft", "Brush.BrandInk");
        else if (d.Kind == 16) Badge("sales.type_draft", "Brush.SurfaceHover", "Brush.InkMuted");

        // Any status other than the three named ones, including null, shows as queued.
        var (syncKey, syncBg, syncInk) = d.Status switch
        {
            "synced" => ("sales.sync_synced", "Brush.SuccessSoft", "Brush.SuccessInk"),
            "syncing" => ("sales.sync_syncing", "Brush.BrandSoft", "Brush.BrandInk"),
            "failed" => ("sales.sync_failed", "Brush.DangerSoft", "Brush.DangerInk"),
            _ => ("sales.sync_queued", "Brush.WarnSoft", "Brush.WarnInk"),
        };
        Badge(syncKey, syncBg, syncInk);

        // An unrecognised ZATCA state yields an empty key, and the check below then adds no chip.
        var (zkey, zbg, zink) = d.Zatca switch
        {
            "reported" => ("invoices.zatca_reported", "Brush.SuccessSoft", "Brush.SuccessInk"),
            "pending" => ("invoices.zatca_pending", "Brush.WarnSoft", "Brush.WarnInk"),
            "failed" => ("invoices.zatca_failed", "Brush.DangerSoft", "Brush.DangerInk"),
            "unsigned" => ("invoices.zatca_unsigned", "Brush.DangerSoft", "Brush.DangerInk"),
            _ => ("", "", ""),
        };
        if (zkey.Length > 0) Badge(zkey, zbg, zink);

        CustomerText.Text = string.IsNullOrWhiteSpace(d.Customer) ? L.Instance["sales.customer_none"] : d.Customer;
        CustomerText.ToolTip = CustomerText.Text;
        CashierText.Text = string.IsNullOrWhiteSpace(d.Cashier) ? "—" : d.Cashier;
        CashierText.ToolTip = CashierText.Text;
        // Method codes 1, 3 and 7 map to network, split and transfer; every other code shows as
        // cash.
        MethodText.Text = L.Instance[d.Method switch { 1 => "sales.pay_network", 3 => "sales.pay_split", 7 => "sales.transfer", _ => "sales.pay_cash" }];
        // Runs after the mapping, so it overrides it for non-taxable kinds.
        if (!InvoiceKind.IsTaxable(d.Kind)) MethodText.Text = "—"; // quotes/drafts carry no payment
        // Without an order number, both the number (a dash) and the order type (blank) are
        // suppressed.
        OrderText.Text = d.OrderNumber?.ToString(CultureInfo.InvariantCulture) ?? "—";
        // Dine-in vs takeaway under the order number; blank for legacy rows.
        OrderTypeText.Text = d.OrderNumber is null
            ? ""
            : d.OrderType switch
            {
                "takeaway" => L.Instance["sales.order_takeaway"],
                "dine_in" => L.Instance["sales.order_dine_in"],
                _ => "",
            };
    }

    /// <summary>
    /// Each call appends one chip with a 6px leading gap. The label comes from the localisation key
    /// and the colours from resource keys.
    /// </summary>
    private void Badge(string key, string bg, string ink)
    {
        var text = new TextBlock
        {
            Text = L.Instance[key], FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Res(ink),
        };
        Badges.Children.Add(new Border
        {
            Style = (Style)FindResource("Badge"), Background = Res(bg),
            Margin = new Thickness(6, 0, 0, 0), Child = text,
        });
    }

    private void RenderItems(InvoiceService.Detail d)
    {
        // The unit price is derived, not stored: Total 10 with Quantity 3 gives 3.33. A quantity
        // of zero or less shows a dash, which avoids dividing by zero. Blank names get "؟" as the
        // avatar initial.
        Items.ItemsSource = d.Items.Select(i => new DetailItemVm
        {
            Name = i.Name,
            Photo = Photos.Load(d.StoreId, i.Image, width: 72),
            // Price list image missing → avatar with the dish's first character.
            Initial = i.Name.Trim().Length > 0 ? i.Name.Trim()[..1] : "؟",
            Qty = Qty(i.Quantity),
            Unit = i.Quantity > 0 ? Money(Math.Round(i.Total / i.Quantity, 2)) : "—",
            Total = Money(i.Total),
            IsManual = i.IsManual,
            Note = i.Note ?? "",
        }).ToList();
    }

    private void RenderTotals(InvoiceService.Detail d)
    {
        Row("sales.subtotal", d.Subtotal);
        // The discount row appears only when non-zero; subtotal, tax, the separator line and the
        // bold total always appear.
        if (d.Discount != 0) Row("sales.discount", d.Discount);
        Row("sales.tax", d.Tax);
        TotalsPanel.Children.Add(new Border { Height = 1, Background = Res("Brush.Line"), Margin = new Thickness(0, 6, 0, 10) });
        Row("sales.total", d.Total, bold: true);

        // Mixed payment → itemised tenders.
        var tenders = new[]
            {
                (key: "sales.pay_cash", amount: d.Cash),
                (key: "sales.pay_network", amount: d.Network),
                (key: "sales.transfer", amount: d.Bank)
            }
            .Where(p => p.amount > 0)
            .ToList();
        // Tenders are itemised only when more than one is positive. Cash 50 and Network 30 gives
        // two rows; cash alone gives none, since the total already covers it.
        if (tenders.Count > 1)
            foreach (var (key, amount) in tenders) Row(key, amount);
    }

    private void Row(string key, decimal value, bool bold = false)
    {
        // One label and amount pair: the label takes the star column and the amount the auto
        // column. Bold rows use larger type and brand colour for the grand total.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new TextBlock
        {
            Text = L.Instance[key], FontSize = bold ? 14 : 12.5,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Res(bold ? "Brush.Ink" : "Brush.InkMuted"),
        };
        // LTR + LeftToRight alignment keeps the amount + ISO code in one order under RTL chrome.
        var amount = new TextBlock
        {
            Text = Money(value), FontSize = bold ? 18 : 12.5,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            FlowDirection = FlowDirection.LeftToRight, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Res(bold ? "Brush.BrandInk" : "Brush.Ink"),
        };
        Grid.SetColumn(label, 0);
        Grid.SetColumn(amount, 1);
        grid.Children.Add(label);
        grid.Children.Add(amount);
        TotalsPanel.Children.Add(grid);
    }

    /// <summary>
    /// Two decimals with invariant grouping: 1234.5 becomes "1,234.50", followed by a space and the
    /// currency when one is set.
    /// </summary>
    private string Money(decimal value) =>
        value.ToString("N2", CultureInfo.InvariantCulture) + (_currency.Length > 0 ? " " + _currency : "");

    /// <summary>
    /// Whole quantities drop decimals, so 2.0 shows as "2", while 1.5 stays "1.5" and 1.333 shows
    /// as "1.33".
    /// </summary>
    private static string Qty(decimal value) =>
        value == Math.Floor(value) ? ((long)value).ToString(CultureInfo.InvariantCulture) : value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing key, or a resource that is not a Brush, falls back to gray instead of failing.
    /// </summary>
    private Brush Res(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;

    /// <summary>
    /// Shared by every kitchen outcome that needs the user's attention; the click handler hides the
    /// line again at the start of the next attempt.
    /// </summary>
    private void Report(string message)
    {
        KitchenFeedback.Text = message;
        KitchenFeedback.Visibility = Visibility.Visible;
    }
}
