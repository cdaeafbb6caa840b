using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TellaVia.App.Localization;
using TellaVia.Core.Auth;
using TellaVia.Core.Printing;

namespace TellaVia.App.Views.Receipt;

/// <summary>
/// The receipt as one visual, shared by the on-screen preview and the print job.
/// </summary>
public partial class ReceiptView : UserControl
{
    /// <summary>The left and right gutter of every item-table cell.</summary>
    private static readonly Thickness Gutter = new(2, 0, 2, 0);

    public ReceiptView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Populate every section from a backend model and lay it out for <paramref name="printScale"/>.
    /// The QR code is sized in millimetres for the paper and converted to device-independent pixels,
    /// limited by <paramref name="availableWidth"/> when given, otherwise by the model's content width.
    /// </summary>
    public void Bind(ReceiptModel model, double printScale = 1.8, double? availableWidth = null)
    {
        var phrases = L.For(model.Language);
        // This is set once on the control so every child inherits it. Under right-to-left text the
        // grid columns and TextAlignment.Left mirror together.
        FlowDirection = phrases.Flow;

        StoreName.Text = model.StoreName;
        StoreName.Visibility = Hide(model.StoreName);

        StoreMeta.Text = string.Join("\n", model.MetaLines);
        StoreMeta.Visibility = model.MetaLines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Only null falls back to the default title; an empty or blank title is shown as is.
        DocTitle.Text = model.Title ?? phrases["receipt.simplified_title"];

        OrderLabel.Text = string.IsNullOrWhiteSpace(model.OrderLabel) ? phrases["print.order_no"] : model.OrderLabel;
        OrderValue.Text = model.OrderNumber ?? "";
        OrderBlock.Visibility = Hide(model.OrderNumber);

        TypeText.Text = model.OrderType ?? "";
        TypeBlock.Visibility = Hide(model.OrderType);

        MetaRows.ItemsSource = model.InvoiceRows;
        CustomerRows.ItemsSource = model.CustomerRows;

        BuildTable(model);

        Totals.ItemsSource = model.Totals;

        Notes.Text = model.Notes ?? "";
        Notes.Visibility = Hide(model.Notes);

        // Without an explicit size, the QR size follows the tax phase and the paper (58 mm or 80 mm).
        var qrMm = model.QrSizeMm > 0 ? model.QrSizeMm : TaxQrLayout.SizeMm(TaxQrLayout.Phase(model.QrPayload), true, model.ContentWidth < 250 ? 58 : 80);
        var qrSize = TaxQrLayout.ThermalDip(qrMm, printScale, availableWidth ?? model.ContentWidth);
        QrImage.Width = QrImage.Height = qrSize;

        if (!string.IsNullOrWhiteSpace(model.QrPayload))
        {
            QrImage.Source = ToImage(PairingService.QrPng(model.QrPayload, 6));
            QrImage.Visibility = Visibility.Visible;
            QrCaption.Text = phrases["receipt.zatca_caption"];
            QrBlock.Visibility = Visibility.Visible;
        }
        else
        {
            QrBlock.Visibility = Visibility.Collapsed;
        }

        // A ready-made QR picture from the backend replaces the generated code when it decodes.
        if (!string.IsNullOrWhiteSpace(model.QrDataUri) && TryDecode(model.QrDataUri, out _))
        {
            // This runs after the payload branch, so a backend picture wins even when a payload
            // exists. It is forced to the same square size as the generated code.
            Picture(QrImage, model.QrDataUri, qrSize, qrSize);
            QrCaption.Text = phrases["receipt.zatca_caption"];
            QrBlock.Visibility = Visibility.Visible;
        }

        DrawBarcode(model);

        Footer.Text = model.Footer ?? "";
        Footer.Visibility = Hide(model.Footer);

        // The logo shrinks to fit the content width but never grows past its own size.
        const double growCap = 1.0;
        const double growFloor = 1;
        // ?? binds looser than -, so the 20-unit margin applies only when availableWidth is
        // missing. Example: ContentWidth 280, LogoWidth 300 gives 260 / 300 ≈ 0.87, so the logo is
        // about 260 wide. A width under 1 counts as 1, and a missing logo width counts as 1.
        var growth = Math.Min(growCap, Math.Max(growFloor, availableWidth ?? model.ContentWidth - 20) / Math.Max(1, model.LogoWidth));

        Picture(LogoImage, model.LogoDataUri, model.LogoWidth * growth, model.LogoHeight * growth, fitToImage: true);
        Picture(SignatureImage, model.SignatureDataUri, 0, model.SignatureHeight);
        Picture(StampImage, model.StampDataUri, 0, model.StampHeight);
    }

    /// <summary>
    /// Rebuild the item table from the column spec: a header row, a rule, then one row per line,
    /// all placed on the same <see cref="Grid"/> columns sized from the spec's width percentages.
    /// </summary>
    private void BuildTable(ReceiptModel model)
    {
        // Bind can run again on the same view, so old rows are removed first.
        ItemsTable.Children.Clear();

        // With no columns, no header or rule is drawn and every line is skipped.
        if (model.Columns.Count == 0)
        {
            return;
        }

        ItemsTable.Children.Add(HeaderRow(model));
        ItemsTable.Children.Add(new Border { Height = 1, Background = Brushes.Black, Margin = new Thickness(0, 4, 0, 6) });

        foreach (var line in model.Lines)
        {
            ItemsTable.Children.Add(ItemRow(model, line));
        }
    }

    private Grid HeaderRow(ReceiptModel model)
    {
        var grid = Frame(model);
        for (var column = 0; column < model.Columns.Count; column++)
        {
            var header = new TextBlock
            {
                Text = column < model.ColumnLabels.Count ? model.ColumnLabels[column] : "",
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black,
                TextAlignment = Align(model.Columns[column].Key),
                TextWrapping = TextWrapping.Wrap,
                Margin = Gutter
            };
            Grid.SetColumn(header, column);
            grid.Children.Add(header);
        }
        return grid;
    }

    private Grid ItemRow(ReceiptModel model, ReceiptLine line)
    {
        var grid = Frame(model);
        grid.Margin = new Thickness(0, 0, 0, 6);

        for (var column = 0; column < model.Columns.Count; column++)
        {
            var spec = model.Columns[column];
            // Missing cells print blank, and cells beyond the column count are dropped.
            var text = column < line.Cells.Count ? line.Cells[column] : "";

            var cell = new TextBlock
            {
                Text = text,
                FontSize = 12.5,
                FontWeight = spec.Strong ? FontWeights.Bold : FontWeights.Normal,
                Foreground = Brushes.Black,
                TextAlignment = Align(spec.Key),
                TextWrapping = TextWrapping.Wrap,
                Margin = Gutter
            };

            if (spec.Key == ReceiptColumn.Product && line.SubText.Length > 0)
            {
                // Product cell: the name on top, the line's sub text below it.
                var stack = new StackPanel();
                stack.Children.Add(cell);
                stack.Children.Add(new TextBlock
                {
                    Text = line.SubText,
                    FontSize = 10.5,
                    Foreground = Brushes.Black,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 1, 0, 0)
                });
                Grid.SetColumn(stack, column);
                grid.Children.Add(stack);
            }
            else
            {
                Grid.SetColumn(cell, column);
                grid.Children.Add(cell);
            }
        }

        return grid;
    }

    /// <summary>The shared line-item grid: one column per spec entry, at its width percentage.</summary>
    private static Grid Frame(ReceiptModel model)
    {
        var grid = new Grid();
        foreach (var spec in model.Columns)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = spec.WidthPercent > 0
                    ? new GridLength(Math.Round(model.ContentWidth * spec.WidthPercent / 100.0))
                    : new GridLength(1, GridUnitType.Star)
            });
        }
        return grid;
    }

    private static TextAlignment Align(ReceiptColumn key) => key == ReceiptColumn.Product ? TextAlignment.Left : TextAlignment.Center;

    private static Visibility Hide(string? text) => string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Draw the barcode modules as one rectangle per run of equal bits, scaled to the content width,
    /// with the caption printed under it.
    /// </summary>
    private void DrawBarcode(ReceiptModel model)
    {
        BarcodeBox.Children.Clear();
        var modules = model.Barcode;
        if (modules is null || modules.Length == 0)
        {
            BarcodeBlock.Visibility = Visibility.Collapsed;
            return;
        }

        // Each module is clamped to 0.6–2 units. Example: 200 modules at width 280 are 1.4 each.
        // 95 modules are capped at 2, giving 190. 1000 modules are raised to 0.6, giving 600,
        // wider than the content.
        var unit = Math.Min(2, Math.Max(0.6, model.ContentWidth / modules.Length));
        var i = 0;
        while (i < modules.Length)
        {
            var bit = modules[i];
            var run = 0;
            // A run is always at least one module long, because modules[i] equals bit, so the loop
            // always advances.
            while (i + run < modules.Length && modules[i + run] == bit)
            {
                run++;
            }

            // One rectangle per run: black for set modules, white for gaps.
            BarcodeBox.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Width = run * unit,
                Fill = bit ? Brushes.Black : Brushes.White
            });
            i += run;
        }

        BarcodeCaption.Text = model.BarcodeCaption ?? "";
        BarcodeCaption.Visibility = Hide(model.BarcodeCaption);
        BarcodeBlock.Visibility = Visibility.Visible;
    }

    private static bool TryDecode(string dataUri, out BitmapImage? image)
    {
        image = null;
        try
        {
            var comma = dataUri.IndexOf(',');
            if (comma < 0)
            {
                return false;
            }

            // Only the text after the first comma is decoded; the scheme and media type are not
            // checked. Bad base64 throws and ends up as false.
            image = ToImage(Convert.FromBase64String(dataUri[(comma + 1)..]));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Show an image only when the backend supplied one (otherwise collapse it).
    /// </summary>
    private static void Picture(Image target, string? dataUri, double width, double height, bool fitToImage = false)
    {
        if (string.IsNullOrWhiteSpace(dataUri) || !TryDecode(dataUri, out var image) || image is null)
        {
            target.Visibility = Visibility.Collapsed;
            return;
        }

        // When asked to fit, keep the image's aspect ratio inside the given box.
        if (fitToImage && width > 0 && height > 0 && image.Width > 0 && image.Height > 0)
        {
            // Example: a 260×100 box and a 400×200 image give min(0.65, 0.5) = 0.5, so the image
            // is 200×100.
            var fit = Math.Min(width / image.Width, height / image.Height);
            width = image.Width * fit;
            height = image.Height * fit;
        }

        // A zero size becomes NaN (auto). Signature and stamp pass width 0, so their width follows
        // the height.
        target.Width = width > 0 ? width : double.NaN;
        target.Height = height > 0 ? height : double.NaN;
        target.Source = image;
        target.Visibility = Visibility.Visible;
    }

    private static BitmapImage ToImage(byte[] bytes)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(bytes);
        image.BeginInit();
        // OnLoad reads the whole stream inside EndInit, so disposing the stream on return is fine.
        // Freezing lets the bitmap be used from other threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
