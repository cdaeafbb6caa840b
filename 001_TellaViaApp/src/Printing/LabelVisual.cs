using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TellaVia.Core.Printing;

namespace TellaVia.App.Printing;

/// <summary>
/// One label rendered as a WPF visual. Sizes are given in millimetres and converted to
/// device-independent units at 96 per inch.
/// </summary>
public static class LabelVisual
{
    /// <summary>
    /// 25.4 mm per inch, so 1 mm is about 3.78 units.
    /// </summary>
    public static double Mm(double millimetres) => millimetres * 96.0 / 25.4;

    /// <summary>
    /// The label with its content: the store name, then the barcode with its number beneath it,
    /// then the product name and price, stacked and centred, laid out right to left and clipped
    /// to the label's size.
    /// </summary>
    public static FrameworkElement Build(LabelSpec spec, LabelContent content, FontFamily font)
    {
        var width = Mm(spec.WidthMm);
        var height = Mm(spec.HeightMm);
        var pad = Mm(1);
        var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        // Font size follows the label width, e.g. a 40 mm label gives 2.5 mm, held between 1.6 and
        // 3.2 mm.
        var size = Mm(Math.Clamp(spec.WidthMm / 16d, 1.6, 3.2));
        if (spec.ShowStore && content.StoreName.Length > 0)
            inner.Children.Add(Line(content.StoreName, size, FontWeights.SemiBold, font, width - 2 * pad));
        // Bar height is about a third of the label height, e.g. 30 mm gives 10.2 mm, held between
        // 5 and 14 mm.
        var bars = Bars(content.Number, width - 2 * pad, Mm(Math.Clamp(spec.HeightMm * 0.34, 5, 14)));
        if (bars is not null) { bars.Margin = new Thickness(0, Mm(0.4), 0, Mm(0.4)); inner.Children.Add(bars); }
        if (spec.ShowNumber && content.Number.Length > 0)
        {
            var number = Line(content.Number, size * 0.92, FontWeights.Normal, font, width - 2 * pad);
            // The number stays left to right inside the right-to-left label, so its digits keep
            // their order and line up with the bars above.
            number.FlowDirection = FlowDirection.LeftToRight;
            inner.Children.Add(number);
        }
        if (spec.ShowName && content.ProductName.Length > 0)
            inner.Children.Add(Line(content.ProductName, size, FontWeights.Normal, font, width - 2 * pad));
        if (spec.ShowPrice && content.Price.Length > 0)
            inner.Children.Add(Line(content.Price, size * 1.15, FontWeights.Bold, font, width - 2 * pad));
        var root = new Border
        {
            Width = width,
            Height = height,
            Background = Brushes.White,
            Padding = new Thickness(pad),
            Child = inner,
            ClipToBounds = true,
            FlowDirection = FlowDirection.RightToLeft
        };
        // Layout runs here because the element is returned for printing without being placed in a
        // window.
        root.Measure(new Size(width, height));
        root.Arrange(new Rect(0, 0, width, height));
        root.UpdateLayout();
        return root;
    }

    private static TextBlock Line(string text, double size, FontWeight weight, FontFamily font, double max) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight,
        FontFamily = font,
        Foreground = Brushes.Black,
        MaxWidth = max,
        TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis
    };

    /// <summary>The number's code-128 bars, as black and white runs across the label width.</summary>
    private static FrameworkElement? Bars(string number, double maxWidth, double height)
    {
        var modules = Code128.Modules(number);
        if (modules is null || modules.Length == 0) return null;
        // Each module gets an equal share of the inner width, so the whole code always spans
        // exactly maxWidth; a longer number gives thinner bars.
        var module = maxWidth / modules.Length;
        if (module <= 0) return null;
        // Bars run left to right regardless of the label's direction; mirroring them would make
        // the code unreadable to a scanner.
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
        for (var i = 0; i < modules.Length;)
        {
            // Groups consecutive equal modules into one rectangle, e.g. three black modules become
            // a single bar three modules wide.
            var j = i;
            while (j < modules.Length && modules[j] == modules[i]) j++;
            row.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Width = module * (j - i),
                Height = height,
                Fill = modules[i] ? Brushes.Black : Brushes.White
            });
            i = j;
        }
        return row;
    }

    /// <summary>Price text with two decimals in the invariant culture, followed by the currency if any.</summary>
    public static string Price(decimal value, string currency)
    {
        var number = value.ToString("N2", CultureInfo.InvariantCulture);
        return currency.Length > 0 ? number + " " + currency : number;
    }
}
