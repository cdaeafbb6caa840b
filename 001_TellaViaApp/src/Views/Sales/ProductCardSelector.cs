using System.Windows;
using System.Windows.Controls;
using TellaVia.App.Theming;

namespace TellaVia.App.Views.Sales;

// Append slot: a grid tile flagged GridCardAppearance.Overlay renders with
// SaleScreen.ProductOverlayTemplate (the full-bleed "Showcase" image card);
// every other tile keeps the classic.png-frame look exactly as before. XAML
// cannot branch per item, and adding a dependency-property/trigger path so
// one flag restyles every existing template would be far more invasive.
public sealed class ProductCardSelector : DataTemplateSelector
{
    public DataTemplate? Classic { get; set; }
    public DataTemplate? Overlay { get; set; }

    /// <summary>
    /// Only a tile whose Appearance has Overlay set to true gets Overlay. A null item, a non-tile
    /// item or a null Appearance falls back to Classic, and a null template property yields null.
    /// </summary>
    public override DataTemplate? SelectTemplate(object? item, DependencyObject? container) =>
        item is ProductTile { Appearance: { Overlay: true } } ? Overlay : Classic;
}
