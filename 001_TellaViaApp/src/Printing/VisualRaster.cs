/*
 * Renders a WPF element onto a white bitmap of fixed pixel width, such as the 576 or 384
 * constants, and copies it out as premultiplied BGRA bytes with size and stride. Render measures
 * and arranges the element itself before drawing it through a VisualBrush. SavePng writes such a
 * raster to a PNG file.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TellaVia.App.Printing;

public static class VisualRaster
{
    public const int Width80Mm = 576;
    public const int Width58Mm = 384;

    public const double PaperScale = 1.8;

    public sealed class Raster
    {
        public required byte[] Bgra { get; init; }
        public required int Width { get; init; }
        public required int Height { get; init; }
        public required int Stride { get; init; }   
    }

    public static Raster Render(FrameworkElement element, int widthPx,
        double scale = 1.0, int sidePaddingPx = 0)
    {
        if (scale <= 0) scale = 1.0;
        // Padding is clamped to 0..widthPx/4, so at 576 px each side gets at most 144 px.
        sidePaddingPx = Math.Clamp(sidePaddingPx, 0, widthPx / 4);

        // For example, width 576, padding 18 and scale 1.8 give (576-36)/1.8 = 300 DIPs of layout
        // width, which scaling turns back into 540 px between the margins.
        var contentDip = (widthPx - 2 * sidePaddingPx) / scale;
        element.Width = contentDip;
        element.Measure(new Size(contentDip, double.PositiveInfinity));
        element.Arrange(new Rect(0, 0, contentDip, element.DesiredSize.Height));
        element.UpdateLayout();

        var height = element.DesiredSize.Height;
        // Height is scaled and rounded up. A zero-height element still yields a one-pixel bitmap.
        var bitmapH = (int)Math.Ceiling(height * scale);
        if (bitmapH <= 0) bitmapH = 1;

        var bitmap = new RenderTargetBitmap(widthPx, bitmapH, 96, 96,
            PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            ctx.DrawRectangle(Brushes.White, null, new Rect(0, 0, widthPx, bitmapH));
            // The content is scaled first and then shifted right by the padding in pixels. Both
            // transforms are popped afterwards.
            ctx.PushTransform(new TranslateTransform(sidePaddingPx, 0));
            ctx.PushTransform(new ScaleTransform(scale, scale));
            ctx.DrawRectangle(new VisualBrush(element), null,
                new Rect(0, 0, contentDip, height));
            ctx.Pop();
            ctx.Pop();
        }
        bitmap.Render(visual);

        var stride = widthPx * 4;
        var bgra = new byte[stride * bitmapH];
        bitmap.CopyPixels(bgra, stride, 0);
        return new Raster { Bgra = bgra, Width = widthPx, Height = bitmapH,
            Stride = stride };
    }

    public static void SavePng(Raster raster, string path)
    {
        var bmp = BitmapSource.Create(raster.Width, raster.Height, 96, 96,
            PixelFormats.Pbgra32, null, raster.Bgra, raster.Stride);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        encoder.Save(fs);
    }
}
