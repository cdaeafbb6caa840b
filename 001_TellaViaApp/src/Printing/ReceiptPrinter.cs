using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TellaVia.App.Localization;
using TellaVia.App.Printing;
using TellaVia.App.Views.Receipt;
using Printer = TellaVia.Core.Data.Entities.Printer;

// It draws WPF visuals, so it lives in the App, in the namespace its callers import.
namespace TellaVia.Core.Printing;

/// <summary>
/// Thermal printing: a receipt or a kitchen ticket is drawn as a WPF visual, rasterised at the
/// head's width and handed to the printer's queue through the system spooler.
/// </summary>
public static class ReceiptPrinter
{
    /// <summary>ESC p 0: pulses the cash drawer wired to the printer.</summary>
    private static readonly byte[] DrawerPulse = [0x1B, 0x70, 0x00, 0x19, 0xFA];

    /// <summary>The thermal head prints 8 dots a millimetre.</summary>
    private const double HeadDpi = 203;

    /// <summary>The receipt of a sale saved here, or null when it is not saved.</summary>
    public static ReceiptModel? BuildModel(string localUuid, int type, string language, int width) =>
        LocalReceipt.Build(localUuid, type, language, width, ContentWidth(width == 58 ? "58" : "80"),
            key => L.For(language)[key]);

    /// <summary>The printable width of the printer's paper in device-independent units.</summary>
    public static double ContentWidthOf(Printer printer) => ContentWidth(printer.Paper);

    /// <summary>One copy of the receipt; the drawer opens after it when asked.</summary>
    public static Task<PrintOutcome> PrintAsync(ReceiptModel model, Printer printer, bool openDrawer) =>
        PrintViewAsync(printer, openDrawer, (scale, width) =>
        {
            var view = new ReceiptView();
            view.Bind(model, scale, width);
            return view;
        });

    /// <summary>Prints the visual <paramref name="build"/> makes for the print scale and the content width.</summary>
    public static Task<PrintOutcome> PrintViewAsync(Printer printer, bool openDrawer, Func<double, double, FrameworkElement> build)
    {
        var widthPx = printer.Paper == "58" ? VisualRaster.Width58Mm : VisualRaster.Width80Mm;
        var raster = VisualRaster.Render(build(VisualRaster.PaperScale, ContentWidth(printer.Paper)), widthPx, VisualRaster.PaperScale);
        var queueName = printer.SystemName ?? printer.Name;
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(queueName);
            // At the head's resolution, a pixel of the raster is a dot on the paper.
            var picture = new Image
            {
                Source = BitmapSource.Create(raster.Width, raster.Height, HeadDpi, HeadDpi, PixelFormats.Pbgra32, null,
                    raster.Bgra, raster.Stride),
                Width = raster.Width * 96 / HeadDpi,
                Height = raster.Height * 96 / HeadDpi,
            };
            picture.Measure(new Size(picture.Width, picture.Height));
            picture.Arrange(new Rect(0, 0, picture.Width, picture.Height));
            var ticket = queue.UserPrintTicket ?? queue.DefaultPrintTicket ?? new PrintTicket();
            ticket.PageMediaSize = new PageMediaSize(picture.Width, picture.Height);
            new PrintDialog { PrintQueue = queue, PrintTicket = ticket }.PrintVisual(picture, "TellaVia receipt");
            if (openDrawer) RawPrinter.Send(queueName, DrawerPulse);
            return Task.FromResult(new PrintOutcome { Ok = true });
        }
        catch (PrintSystemException ex)
        {
            return Task.FromResult(new PrintOutcome { ErrorKey = "print.printer_unreachable", Error = ex.Message });
        }
    }

    private static double ContentWidth(string paper) =>
        (paper == "58" ? VisualRaster.Width58Mm : VisualRaster.Width80Mm) / VisualRaster.PaperScale;

    /// <summary>Bytes straight to a printer queue (RAW), for ESC/POS commands such as the drawer pulse.</summary>
    private static class RawPrinter
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class DocInfo
        {
            public string DocName = "TellaVia drawer";
            public string? OutputFile;
            public string DataType = "RAW";
        }

        public static void Send(string queue, byte[] bytes)
        {
            if (!OpenPrinter(queue, out var handle, IntPtr.Zero)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                if (StartDocPrinter(handle, 1, new DocInfo()) == 0) return;
                StartPagePrinter(handle);
                WritePrinter(handle, bytes, bytes.Length, out _);
                EndPagePrinter(handle);
                EndDocPrinter(handle);
            }
            finally
            {
                ClosePrinter(handle);
            }
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo info);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr handle);
    }
}
