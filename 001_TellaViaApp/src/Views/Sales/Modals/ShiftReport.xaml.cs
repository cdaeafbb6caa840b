/*
 * Builds a printable shift report for one cashier box. The constructor runs four render steps. The
 * header and totals are built in code: text blocks and two-column grids are appended to
 * HeaderPanel and TotalsPanel, so the order of calls inside each method is the order shown. The
 * expense and invoice lists are bound as ReportLine items. Every amount passes through Money, so
 * all figures share the invariant "N2" format and the currency suffix given at construction.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using TellaVia.App.Localization;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Sales;

namespace TellaVia.App.Views.Sales.Modals;

/// <summary>
/// One display row used by both the expense and the invoice lists. Expenses fill Time, Title and
/// Amount. Invoices fill Time, Number, Total and Synced. Unused text fields stay empty strings.
/// </summary>
public sealed class ReportLine
{
    public string Time { get; init; } = "";
    public string Title { get; init; } = "";
    public string Number { get; init; } = "";
    public string Amount { get; init; } = "";
    public string Total { get; init; } = "";
    public bool Synced { get; init; }
}

public partial class ShiftReport : UserControl
{
    private readonly string _currency;

    public ShiftReport(CashierBox box, Store store, string currency)
    {
        InitializeComponent();
        _currency = currency;

        // A status of 2 is treated as closed; any other status shows the interim banner and the
        // print hint.
        bool closed = box.Status == 2;
        InterimBanner.Visibility = closed ? Visibility.Collapsed : Visibility.Visible;
        PrintHint.Visibility = closed ? Visibility.Collapsed : Visibility.Visible;

        RenderHeader(box, store);
        RenderTotals(box);
        RenderExpenses(box);
        RenderInvoices(box);
    }

    // ---- الترويسة -------------------------------------------------------------

    private void RenderHeader(CashierBox box, Store store)
    {
        Info(store.Name ?? "", bold: true);

        using PosDbContext ctx = PosDatabase.Open();
        // The name is matched on both user id and store id. If nothing matches, or the name is
        // blank, the line falls back to the localized unknown-user text carrying the raw id.
        string? user = ctx.PosUsers.AsNoTracking()
            .Where(u => u.Id == box.UserId && u.StoreId == box.StoreId)
            .Select(u => u.Name).FirstOrDefault();
        Info(L.Instance["sales.cashier"] + ":  " + (string.IsNullOrWhiteSpace(user)
            ? L.Instance.T("cashier.unknown_user", ("id", (object)box.UserId)) : user));

        Info(L.Instance["sales.opened_at"] + ":  " + Stamp(box.OpenedAt));
        // The close time line appears only when ClosedAt has a value.
        if (box.ClosedAt is { } at) Info(L.Instance["sales.close_shift"] + ":  " + Stamp(at));
        Info("#" + box.LocalId.ToString(CultureInfo.InvariantCulture));
    }

    // ---- الأرقام --------------------------------------------------------------

    private void RenderTotals(CashierBox box)
    {
        ShiftService.LiveTotals t = ShiftService.Totals(box);

        Row("sales.opening_cash", t.StartAmount);
        Row("sales.cash_in", t.CashIn);
        Row("sales.cash_sales", t.Cash);
        Row("sales.network", t.Network);
        Row("sales.transfer", t.Bank);
        Row("sales.expenses", t.ExpensesTotal, danger: true);
        Divider();
        Row("sales.total_sales", t.Sales, bold: true);
        Row("sales.net_total", t.SalesExTax);
        Row("sales.tax", t.Tax);
        Divider();
        Row("sales.expected_cash", t.Expected, bold: true);

        // The counted cash row, and the variance row nested inside it, appear only when a count
        // was recorded.
        if (box.CountedCash is { } counted)
        {
            Row("sales.counted_cash", counted, bold: true);

            if (box.Variance is { } variance)
            {
                // Sign picks colour and label. For -15 this gives DangerInk, shortage and
                // "-15.00"; for 5 it gives WarnInk, surplus and "+5.00"; for 0 it gives
                // SuccessInk, balanced and "0.00". Only positive values get an explicit "+",
                // because N2 already writes the minus.
                string ink = variance < 0 ? "Brush.DangerInk" : variance > 0 ? "Brush.WarnInk" : "Brush.SuccessInk";
                string state = variance < 0 ? "sales.shortage"
                    : variance > 0 ? "sales.surplus" : "sales.balanced";
                RowText(L.Instance["sales.variance"] + " — " + L.Instance[state],
                    (variance > 0 ? "+" : "") + Money(variance), ink, bold: true);
            }
        }

        // Info writes to HeaderPanel, so the reason lands below the header lines rather than among
        // the totals. It shows even when no cash was counted.
        if (!string.IsNullOrWhiteSpace(box.VarianceReason))
        {
            Info(L.Instance["sales.variance_reason"] + ":  " + box.VarianceReason);
        }
    }

    // ---- المصروفات ------------------------------------------------------------

    private void RenderExpenses(CashierBox box)
    {
        IReadOnlyList<PosExpense> list = ShiftService.Expenses(box.LocalId);
        // A missing CreatedAt shows the current time instead.
        ExpenseList.ItemsSource = list.Select(e => new ReportLine
        {
            Time = (e.CreatedAt ?? System.DateTime.Now).ToString("HH:mm", CultureInfo.InvariantCulture),
            Title = e.Title,
            Amount = Money(e.Amount)
        }).ToList();
        // The placeholder shows only when the shift has no expenses.
        NoExpenses.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- الفواتير -------------------------------------------------------------

    private void RenderInvoices(CashierBox box)
    {
        InvoiceList.ItemsSource = ShiftService.ReportInvoices(box).Select(i => new ReportLine
        {
            Time = i.At.ToString("HH:mm", CultureInfo.InvariantCulture),
            Number = i.Number,
            Total = Money(i.Total),
            Synced = i.Synced
        }).ToList();
    }

    // ---- عناصر الطباعة --------------------------------------------------------

    private void Info(string text, bool bold = false)
    {
        HeaderPanel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = bold ? 14 : 12,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Margin = new Thickness(0, 0, 0, 4),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Res(bold ? "Brush.Ink" : "Brush.InkMuted")
        });
    }

    /// <summary>
    /// danger colours the amount with Brush.Danger instead of Brush.Ink.
    /// </summary>
    private void Row(string key, decimal value, bool bold = false, bool danger = false)
        => RowText(L.Instance[key], Money(value), danger ? "Brush.Danger" : "Brush.Ink", bold);

    /// <summary>
    /// The label column takes the remaining width and the amount column sizes to its text.
    /// </summary>
    private void RowText(string label, string amount, string ink, bool bold)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label0 = new TextBlock
        {
            Text = label,
            FontSize = 12.5,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = Res(bold ? "Brush.Ink" : "Brush.InkMuted")
        };
        // LeftToRight keeps digits, sign and currency in order even inside a right-to-left layout.
        var amount0 = new TextBlock
        {
            Text = amount,
            FontSize = bold ? 14 : 12.5,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            FlowDirection = FlowDirection.LeftToRight,
            Foreground = Res(ink)
        };
        Grid.SetColumn(label0, 0);
        Grid.SetColumn(amount0, 1);
        grid.Children.Add(label0);
        grid.Children.Add(amount0);
        TotalsPanel.Children.Add(grid);
    }

    private void Divider()
        => TotalsPanel.Children.Add(new Border { Height = 1, Background = Res("Brush.Line"), Margin = new Thickness(0, 6, 0, 10) });

    /// <summary>
    /// For example, 1234.5 becomes "1,234.50", followed by a space and the currency only when the
    /// currency is non-empty.
    /// </summary>
    private string Money(decimal value)
        => value.ToString("N2", CultureInfo.InvariantCulture) + (_currency.Length > 0 ? " " + _currency : "");

    /// <summary>
    /// A null value falls back to the current time before conversion to local time.
    /// </summary>
    private static string Stamp(System.DateTime? value)
        => (value ?? System.DateTime.Now).ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing resource, or one that is not a Brush, falls back to gray.
    /// </summary>
    private Brush Res(string key) => (TryFindResource(key) as Brush) ?? Brushes.Gray;
}
