namespace TellaVia.App.Views.Invoices;

/// <summary>
/// Every property is init-only, so a row never changes after it is built; refreshing the list means
/// building new rows. Strings default to empty and brushes to black ink on a transparent
/// background, so an unset column shows blank rather than null.
/// </summary>
public sealed class LedgerRowVm
{
    /// <summary>False for a full invoice (no ZATCA type) — hides the type badge on that row.</summary>
    public bool HasType { get; init; }
    /// <summary>
    /// Opaque identifier the open-invoice navigation looks up: the invoice number for an
    /// issued row, the sale uuid for a draft row (a draft has no number yet).
    /// </summary>
    public string Uuid { get; init; } = "";
    public string Number { get; init; } = "";
    public string TypeText { get; init; } = "";
    public string When { get; init; } = "";
    public string Customer { get; init; } = "";
    public System.Windows.Media.Brush CustomerInk { get; init; } = System.Windows.Media.Brushes.Black;
    public string MethodText { get; init; } = "";
    /// <summary>
    /// The total is held as display text, so sorting or summing it needs the source value rather
    /// than this string.
    /// </summary>
    public string Total { get; init; } = "";
    public string StatusText { get; init; } = "";
    public System.Windows.Media.Brush StatusBg { get; init; } = System.Windows.Media.Brushes.Transparent;
    public System.Windows.Media.Brush StatusInk { get; init; } = System.Windows.Media.Brushes.Black;
    public string OrderText { get; init; } = "";
    public System.Windows.Media.Brush OrderInk { get; init; } = System.Windows.Media.Brushes.Black;
    public string OrderTypeText { get; init; } = ""; // "Pick Up" | "Dine In" | "Delivery" — orders-view column
    public string ItemsText { get; init; } = "";
    public string Cashier { get; init; } = "";
    public string ZatcaText { get; init; } = "";
    public System.Windows.Media.Brush ZatcaBg { get; init; } = System.Windows.Media.Brushes.Transparent;
    public System.Windows.Media.Brush ZatcaInk { get; init; } = System.Windows.Media.Brushes.Black;
}
