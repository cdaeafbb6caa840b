/*
 * Builds a printable WPF FlowDocument for an invoice from a JSON element, either as an A4 page or
 * as a roll page whose width comes from "width_mm". Build validates the data, sets the page
 * geometry, then appends blocks from top to bottom: logo and issuer, titles, label/value lines,
 * the item table, totals, payments, QR code, barcode, signature and stamp, and notes. Para adds
 * text blocks and skips blank text. Photo and Cell add image and table-cell blocks. Picture
 * decodes only data:image URIs and returns null on anything else or on a decode failure, so that
 * section is simply left out.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TellaVia.Core.Printing;

namespace TellaVia.App.Printing
{
    public static class InvoiceFlow
    {
        public static FlowDocument Build(JsonElement data)
        {
            PrintDocuments.Validate(data);
            bool a4 = PrintDocuments.Text(data, "paper") == "a4";
            // Millimetres convert to device-independent units at 96 per inch over 25.4 mm per
            // inch, so an 80 mm roll gives 80 * 96 / 25.4 ≈ 302.4. The fixed 794 by 1123 is A4
            // (210 by 297 mm) on the same scale.
            double width = a4 ? 794d : PrintDocuments.Part(data, "width_mm").GetInt32() * 96d / 25.4;
            // ColumnWidth is set to the full page width so that WPF lays the content out in one
            // column instead of splitting it into several.
            var doc = new FlowDocument
            {
                PageWidth = width,
                PageHeight = a4 ? 1123 : 1400,
                PagePadding = new Thickness(a4 ? 28 : 10),
                ColumnWidth = width,
                FontSize = a4 ? 11 : 10,
                FontFamily = new FontFamily("Segoe UI"),
                Foreground = Brushes.Black,
                Background = Brushes.White,
                FlowDirection = PrintDocuments.Text(data, "dir") == "rtl"
                    ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight,
            };

            var issuer = PrintDocuments.Part(data, "issuer");
            // Of the result, only the logo, signature and stamp sizes are read here.
            var printSizes = ReceiptSettings.From(null, null, 0, true, 80,
                PrintDocuments.Text(issuer, "logo_size"),
                PrintDocuments.Text(PrintDocuments.Part(PrintDocuments.Part(data, "stamps"), "signature"), "size"),
                PrintDocuments.Text(PrintDocuments.Part(PrintDocuments.Part(data, "stamps"), "stamp"), "size"),
                false);

            double headerScale = a4 ? 1.45 : 1.0;
            double logoWidth = printSizes.LogoWidth * headerScale;
            // Shrinks the logo to fit the printable width (page width minus the left and right
            // padding), and never enlarges it. On a roll with 282.4 printable and a 400-wide logo,
            // the scale is 0.706, and it is applied to both width and height so the proportions
            // hold.
            double logoScale = Math.Min(1.0, (width - doc.PagePadding.Left - doc.PagePadding.Right) / logoWidth);
            Photo(doc, PrintDocuments.Text(issuer, "logo"), logoWidth * logoScale, printSizes.LogoHeight * (a4 ? 1.05 : 1.0) * logoScale);
            Para(doc, PrintDocuments.Text(issuer, "name"), 18, true, System.Windows.TextAlignment.Center);
            foreach (var l in PrintDocuments.Rows(PrintDocuments.Part(issuer, "lines")))
                Para(doc, PrintDocuments.Text(l, "text"), 10, false, System.Windows.TextAlignment.Center);

            Para(doc, PrintDocuments.Text(PrintDocuments.Part(data, "title"), "text"), 16, true, System.Windows.TextAlignment.Center);
            Para(doc, PrintDocuments.Text(data, "banner"), 12, true, System.Windows.TextAlignment.Center);
            var orderNo = PrintDocuments.Part(data, "order_no");
            // The order number is drawn only when "order_no" is a JSON object, not when it is a
            // bare value.
            if (orderNo.ValueKind == JsonValueKind.Object)
                Para(doc, PrintDocuments.Text(orderNo, "label") + "  " + PrintDocuments.Text(orderNo, "value"), 16, true, System.Windows.TextAlignment.Center);
            Para(doc, PrintDocuments.Text(data, "order_type"), 14, true, System.Windows.TextAlignment.Center);

            foreach (var meta in PrintDocuments.Rows(PrintDocuments.Part(data, "meta"))
                         .Concat(PrintDocuments.Rows(PrintDocuments.Part(data, "customer"))))
            {
                var p = new Paragraph { Margin = new Thickness(0, 2, 0, 2) };
                p.Inlines.Add(new Bold(new Run(PrintDocuments.Text(meta, "label") + ": ")));
                var value = new Span(new Run(PrintDocuments.Text(meta, "value")));
                // A value marked "ltr" keeps left-to-right order inside a right-to-left document,
                // so mixed digits and symbols are not reordered.
                if (PrintDocuments.Part(meta, "ltr").ValueKind == JsonValueKind.True) value.FlowDirection = System.Windows.FlowDirection.LeftToRight;
                p.Inlines.Add(value);
                doc.Blocks.Add(p);
            }

            var columns = PrintDocuments.Rows(PrintDocuments.Part(data, "columns")).ToArray();
            if (columns.Length > 0)
            {
                var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 14, 0, 12) };
                // Column widths are relative weights, and negative parsed weights are clamped to
                // zero.
                double[] widths = columns.Select(c =>
                    InvoiceDocuments.Percent(PrintDocuments.Text(c, "w"))).Select(w => Math.Max(0d, w)).ToArray();
                double total = widths.Sum();
                // Each column with a zero weight gets the remainder of 100, but never less than
                // 24. For weights 50, 30 and 0, the total is 80 and the third column gets max(24,
                // 20) = 24. Every zero column gets the same remainder.
                for (int i = 0; i < widths.Length; i++)
                    if (widths[i] <= 0) widths[i] = Math.Max(24, 100 - total);
                // The total is summed again so the scaled widths fill exactly the printable width.
                // For weights 50, 30 and 24, the columns get 50/104, 30/104 and 24/104 of it.
                total = widths.Sum();
                foreach (double w in widths)
                    table.Columns.Add(new TableColumn { Width = new GridLength((width - doc.PagePadding.Left - doc.PagePadding.Right) * w / total) });
                var group = new TableRowGroup();
                table.RowGroups.Add(group);
                var head = new TableRow();
                group.Rows.Add(head);
                foreach (var column in columns)
                    head.Cells.Add(Cell(PrintDocuments.Text(column, "label"), true, true, doc.FlowDirection));
                foreach (var line in PrintDocuments.Rows(PrintDocuments.Part(data, "lines")))
                {
                    var row = new TableRow();
                    group.Rows.Add(row);
                    foreach (var column in columns)
                    {
                        var key = PrintDocuments.Text(column, "key");
                        var value = PrintDocuments.Text(line, key);
                        // Any "_sub" text on a line is shown under the name, in the same cell.
                        if (key == "name" && !string.IsNullOrWhiteSpace(PrintDocuments.Text(line, "_sub")))
                            value += "\n" + PrintDocuments.Text(line, "_sub");
                        // Only the "total" column is bold. Every column except "name" is centred
                        // and forced left-to-right, while "name" follows the document direction.
                        var cell = Cell(value, key == "total", key != "name", doc.FlowDirection);
                        // In an "img" column, a decodable data URI replaces the cell text with a
                        // 40-wide picture. Any other value stays as text.
                        if (key == "img" && Picture(value, 40) is { } picture)
                        {
                            cell.Blocks.Clear();
                            cell.Blocks.Add(new BlockUIContainer(picture));
                        }
                        row.Cells.Add(cell);
                    }
                }
                doc.Blocks.Add(table);
            }
            // The empty note is checked on its own, so it appears under the header row when
            // columns exist but no lines do.
            if (!PrintDocuments.Rows(PrintDocuments.Part(data, "lines")).Any())
                Para(doc, PrintDocuments.Text(data, "lines_empty_note"), 11, false, System.Windows.TextAlignment.Left);

            foreach (var total in PrintDocuments.Rows(PrintDocuments.Part(data, "totals")))
                Para(doc, PrintDocuments.Text(total, "label") + "   " + PrintDocuments.Text(total, "value"),
                    13, true, System.Windows.TextAlignment.Left);
            foreach (var payment in PrintDocuments.Rows(PrintDocuments.Part(data, "payments")))
                Para(doc, PrintDocuments.Text(payment, "method") + "   " + PrintDocuments.Text(payment, "amount"),
                    11, false, System.Windows.TextAlignment.Left);

            // The QR size in millimetres is converted to device-independent units, then capped at
            // the printable width.
            double qrSize = TaxQrLayout.SizeMm(data) * 96d / 25.4;
            double pictureWidth = Math.Min(qrSize, width - doc.PagePadding.Left - doc.PagePadding.Right);
            var qr = Picture(PrintDocuments.Text(PrintDocuments.Part(data, "qr"), "src"), pictureWidth);
            if (qr is not null)
            {
                // Nearest-neighbour scaling keeps the QR modules sharp-edged instead of blurred
                // when the image is resized.
                RenderOptions.SetBitmapScalingMode(qr, BitmapScalingMode.NearestNeighbor);
                doc.Blocks.Add(new BlockUIContainer(qr) { Margin = new Thickness(0, 6, 0, 6) });
            }
            // The caption prints whenever it has text, even if no QR image was decoded.
            Para(doc, PrintDocuments.Text(PrintDocuments.Part(data, "qr"), "caption"), 9, false, System.Windows.TextAlignment.Center);

            // With no max height given, the barcode is bounded to 180 in both width and max
            // height.
            Photo(doc, PrintDocuments.Text(PrintDocuments.Part(data, "barcode"), "src"), 180);
            foreach (var key in new[] { "signature", "stamp" })
            {
                var stamp = PrintDocuments.Part(PrintDocuments.Part(data, "stamps"), key);
                // The configured height is passed as the image width. With maxHeight null, it also
                // becomes the max height, so the image fits in a square of that size.
                Photo(doc, PrintDocuments.Text(stamp, "src"), key == "stamp" ? printSizes.StampHeight : printSizes.SignatureHeight, null);
                Para(doc, PrintDocuments.Text(stamp, "label"), 9, false, System.Windows.TextAlignment.Center);
            }

            foreach (var key in new[] { "top", "terms", "footer" })
                Para(doc, HtmlText.Plain(PrintDocuments.Text(PrintDocuments.Part(data, "notes"), key)) ?? "",
                    10, false, System.Windows.TextAlignment.Center);

            return doc;
        }

        /// <summary>
        /// Centred cells are also forced left-to-right. Only a thin bottom border is drawn, which
        /// separates the rows.
        /// </summary>
        private static TableCell Cell(string text, bool bold, bool center, System.Windows.FlowDirection flow)
        {
            var paragraph = new Paragraph(new Run(text)) { Margin = new Thickness(3, 6, 3, 6) };
            paragraph.FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal;
            paragraph.TextAlignment = center ? System.Windows.TextAlignment.Center : System.Windows.TextAlignment.Left;
            paragraph.FlowDirection = center ? System.Windows.FlowDirection.LeftToRight : flow;
            return new TableCell(paragraph) { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 0.6) };
        }

        private static void Para(FlowDocument doc, string text, double size, bool bold = false,
            System.Windows.TextAlignment align = System.Windows.TextAlignment.Left)
        {
            // Blank or missing text adds nothing, so absent fields leave no empty gaps.
            if (string.IsNullOrWhiteSpace(text)) return;
            doc.Blocks.Add(new Paragraph(new Run(text))
            {
                FontSize = size,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                TextAlignment = align,
                Margin = new Thickness(0, 4, 0, 4),
            });
        }

        private static void Photo(FlowDocument doc, string src, double size, double? maxHeight = null)
        {
            if (Picture(src, size, maxHeight) is { } image) doc.Blocks.Add(new BlockUIContainer(image) { Margin = new Thickness(0, 6, 0, 6) });
        }

        private static Image? Picture(string src, double size, double? maxHeight = null)
        {
            // Only data:image URIs with a comma are accepted. The base64 payload is everything
            // after the first comma.
            if (!src.StartsWith("data:image/", StringComparison.Ordinal) || !src.Contains(',')) return null;
            try
            {
                using var stream = new MemoryStream(Convert.FromBase64String(src[(src.IndexOf(',') + 1)..]));
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the using block can dispose the
                // stream once the method returns.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                // Freezing makes the bitmap immutable, so it can be used outside the thread that
                // created it.
                bitmap.Freeze();
                return new Image
                {
                    Source = bitmap,
                    Width = size,
                    MaxHeight = maxHeight ?? size,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    FlowDirection = System.Windows.FlowDirection.LeftToRight,
                };
            }
            catch (Exception exception) when (exception is FormatException or NotSupportedException or IOException) { return null; }
        }
    }
}
