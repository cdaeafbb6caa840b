using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TellaVia.App.Views.Catalog;

/// <summary>One row of the products grid. INIT-ONLY — never setter-backed.
/// Each Visibility property below is derived from whether its text or photo
/// is set.</summary>
public sealed class ProductRowVm
{
    public long Id { get; init; }

    // Identity cell: real photo, else the product initial. Null Photo → the
    // PICTURE stays Collapsed.
    public ImageSource? Photo { get; init; }
    public string Initial { get; init; } = "";
    /// <summary>
    /// Photo is init-only, so this is read once at binding and never needs change notification. To
    /// show a different photo, build a new row.
    /// </summary>
    public Visibility PhotoVisibility => Photo is not null ? Visibility.Visible : Visibility.Collapsed;

    // Name cell: name, units chip, then the meta row.
    public string Name { get; init; } = "";
    public string UnitsChip { get; init; } = "";
    /// <summary>
    /// An empty string hides the chip. Whitespace still counts as set, because only Length is
    /// checked.
    /// </summary>
    public Visibility UnitsVisibility =>
        UnitsChip.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SubMetaVisibility =>
        SubMeta.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string SubMeta { get; init; } = "";

    // Stock cell: quantity + colored dot + note. The note shows only when set.
    public string Stock { get; init; } = "";
    /// <summary>
    /// The defaults are black ink on a transparent background, so a row built without brushes still
    /// draws readable text.
    /// </summary>
    public Brush StockInk { get; init; } = Brushes.Black;
    public Brush StockDot { get; init; } = Brushes.Transparent;
    public string StockNote { get; init; } = "";
    public Visibility StockNoteVisibility =>
        StockNote.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    // Price cell: tax chip, flag chip, discount and cost lines.
    // SecondaryPriceVisibility covers the price stack's second line.
    public string Price { get; init; } = "";
    public string Barcode { get; init; } = "";
    public string TaxText { get; init; } = "";
    public Brush TaxBg { get; init; } = Brushes.Transparent;
    public Brush TaxInk { get; init; } = Brushes.Black;
    public string FlagText { get; init; } = "";
    public Brush FlagBg { get; init; } = Brushes.Transparent;
    public Brush FlagInk { get; init; } = Brushes.Black;
    public string DiscountText { get; init; } = "";
    public string PriceOld { get; init; } = "";
    public string CostText { get; init; } = "";

    // State pill; hidden when empty.
    public string State { get; init; } = "";
    public Brush StateBg { get; init; } = Brushes.Transparent;
    public Brush StateInk { get; init; } = Brushes.Black;

    /// <summary>
    /// Each visibility here depends only on its own text. PriceOld is not tested and does not
    /// affect any of them.
    /// </summary>
    public Visibility FlagVisibility => FlagText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DiscountVisibility => DiscountText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CostVisibility => CostText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The second line shows if either part is set. For example, DiscountText "" with CostText "x"
    /// is Visible, and only both empty gives Collapsed.
    /// </summary>
    public Visibility SecondaryPriceVisibility =>
        DiscountText.Length > 0 || CostText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// With no State set, the pill and its StateBg and StateInk brushes are not shown.
    /// </summary>
    public Visibility StateVisibility => State.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
}
