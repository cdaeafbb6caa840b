using System.Globalization;
using System.Windows;
using TellaVia.App.Controls;
using TellaVia.App.Localization;
using TellaVia.App.Printing;
using TellaVia.Core.Printing;
using TellaVia.Core.Sales;
using TellaVia.Core.Sync;

namespace TellaVia.App.Views.Catalog;

/// <summary>
/// What a barcode sheet is printed for. One reader for either a product
/// page or a package row, so the choice sheet serves both the same way.
/// </summary>
public sealed class LabelSubject
{
    public string Number { get; init; } = "";
    public string Name { get; init; } = "";
    public string NameEn { get; init; }
    public decimal Price { get; init; }

    /// <summary>Reads a product page — its base barcode and its price.</summary>
    public static LabelSubject Of(CatalogProduct product) => new()
    {
        Number = product.Number ?? "",
        Name = product.Name,
        NameEn = product.NameEn,
        Price = product.Price,
    };

    /// <summary>
    /// Reads one package — its barcode and what it sells for. The heading
    /// names the product too, because a label printed for a package that
    /// shows only "Case" is useless on a shelf.
    /// </summary>
    public static LabelSubject Of(CatalogUnit unit, string productName) => new()
    {
        Number = unit.Number ?? "",
        Name = productName.Length > 0 ? $"{productName} — {unit.Name}" : unit.Name,
        NameEn = unit.NameEn,
        Price = unit.Price,
    };
}

/// <summary>
/// "Print barcodes" — previews the sheet, offers the size presets, and shows
/// where it goes to print before it sends anything.
///
/// A label printer is one printer reserved for nothing else, so this card
/// confirms the printer it resolved — a till can have two of them, and a label
/// sent to the wrong one is wasted silently.
/// </summary>
public partial class BarcodeCard
{
    private readonly LabelSubject _subject;
    private readonly string _currency;
    /// <summary>
    /// Stays true while the constructor fills the boxes, whose change events would otherwise render
    /// and save a half-filled spec.
    /// </summary>
    private bool _loading = true;
    private LabelSpec _spec;       // the live reading of the fields; the preview is one build
    private bool _busy;            // so a second click can't start another run mid-print

    /// <summary>Held so a run can hold the dialog open until its ink is out.</summary>
    public ModalShell Shell { get; set; }

    public BarcodeCard(LabelSubject subject, string currency)
    {
        InitializeComponent();
        _subject = subject;
        _currency = currency;

        var store = DeviceScope.ActiveStore();
        _spec = LabelSettings.Load(LabelSpec.FromStore(store?.BarcodeSettings));

        NumberBox.Text = subject.Number;
        BuildSizeChips();

        WidthBox.Text = Num(_spec.WidthMm);
        HeightBox.Text = Num(_spec.HeightMm);
        CopiesBox.Text = _spec.Copies.ToString(CultureInfo.InvariantCulture);
        ShowStore.IsChecked = _spec.ShowStore;
        ShowNumber.IsChecked = _spec.ShowNumber;
        ShowName.IsChecked = _spec.ShowName;
        ShowPrice.IsChecked = _spec.ShowPrice;

        ShowStore.Click += (_, _) => Touched();
        ShowNumber.Click += (_, _) => Touched();
        ShowName.Click += (_, _) => Touched();
        ShowPrice.Click += (_, _) => Touched();
        WidthBox.TextChanged += (_, _) => Touched();
        HeightBox.TextChanged += (_, _) => Touched();
        CopiesBox.TextChanged += (_, _) => Touched();
        PrintButton.Click += Print_Click;

        // Cleared only after every box and check is filled, so this first render shows the loaded
        // settings and saves nothing.
        _loading = false;
        Render();
    }

    private void BuildSizeChips()
    {
        foreach (var size in LabelSpec.Presets)
        {
            var chip = new System.Windows.Controls.RadioButton
            {
                GroupName = "BcSize",
                Style = (Style)FindResource("Chip.Toggle"),
                Content = size.ToString(),
                Tag = size,
                Margin = new Thickness(0, 0, 8, 0),
                FlowDirection = FlowDirection.LeftToRight,
                IsChecked = _spec.Matches(size),
            };
            chip.Checked += (s, _) =>
            {
                // Writing the boxes fires TextChanged, and that render (not this handler) rebuilds
                // the spec and saves it.
                if (_loading || s is not System.Windows.Controls.RadioButton { Tag: LabelSize preset })
                    return;
                WidthBox.Text = Num(preset.WidthMm);
                HeightBox.Text = Num(preset.HeightMm);
            };
            SizeChips.Children.Add(chip);
        }
    }

    private void Touched()
    {
        if (_loading) return;
        Render(true);
    }

    private void Render(bool persist = false)
    {
        // A box that does not parse, such as an empty one or "40,5", keeps the last valid value
        // instead of zeroing the label.
        _spec = new LabelSpec
        {
            ShowStore = ShowStore.IsChecked == true,
            ShowNumber = ShowNumber.IsChecked == true,
            ShowName = ShowName.IsChecked == true,
            ShowPrice = ShowPrice.IsChecked == true,
            Copies = ReadInt(CopiesBox.Text, _spec.Copies),
        }.With(ReadDouble(WidthBox.Text, _spec.WidthMm), ReadDouble(HeightBox.Text, _spec.HeightMm));

        // Re-derived from the current size, so typing a preset's size by hand lights its chip and
        // any other size clears them all.
        foreach (var child in SizeChips.Children)
            if (child is System.Windows.Controls.RadioButton { Tag: LabelSize size } chip)
                chip.IsChecked = _spec.Matches(size);

        // Only user edits are saved; the constructor's render and the one after a print run pass
        // false.
        if (persist) LabelSettings.Save(_spec);

        PreviewBox.Child = LabelVisual.Build(_spec, Payload(), FontFamily);

        // A null or empty module list counts as zero bars, which blocks printing below.
        var bars = Code128.Modules(_subject.Number)?.Length ?? 0;
        var printer = LabelPrinter.Target();

        // Who this goes to is stated before anything is sent — a till can have
        // two printers, and a label run to the wrong one is rolls gone for good.
        TargetText.Text = printer == null
            ? ""
            : L.Instance["products.bc_target"] + ": " + printer.Name;
        TargetText.Visibility = printer == null ? Visibility.Collapsed : Visibility.Visible;

        // The first check that fails decides the message: no barcode, then too narrow, then no
        // printer. An empty key means printable.
        var blocker = bars == 0 ? "print.label_no_barcode"
            : !_spec.Scannable(bars) ? "print.label_too_narrow"
            : printer == null ? "print.label_no_target"
            : "";

        WarnBox.Visibility = blocker.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        WarnText.Text = blocker.Length > 0 ? L.Instance[blocker] : "";
        // Also checks _busy, so a render during a run cannot re-enable the button.
        PrintButton.IsEnabled = blocker.Length == 0 && !_busy;
    }

    /// <summary>What the label shows — the store, the number, the name in the current language and the price.</summary>
    private LabelContent Payload() => new()
    {
        StoreName = DeviceScope.ActiveStore()?.Name ?? "",
        Number = _subject.Number,
        ProductName = L.Instance.IsArabic || string.IsNullOrWhiteSpace(_subject.NameEn)
            ? _subject.Name : _subject.NameEn,
        Price = LabelVisual.Price(_subject.Price, _currency),
    };

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        Busy(true);
        // Clears the previous run's error so it does not sit beside a new result.
        ErrorBox.Visibility = Visibility.Collapsed;
        try
        {
            // Prints the spec from the last render, which every edit refreshes.
            var result = LabelPrinter.Print(_spec, Payload(), FontFamily);
            if (result.Ok)
            {
                Notify.Success(L.Instance["products.bc_printed"]);
                // The finally block still runs after this return, so a success also releases the
                // dialog.
                return;
            }

            ErrorText.Text = L.Instance[result.ErrorKey] +
                             (result.Detail.Length > 0 ? " — " + result.Detail : "");
            ErrorBox.Visibility = Visibility.Visible;
        }
        finally
        {
            Busy(false);
        }
    }

    /// <summary>
    /// A run is a few seconds of waiting on the spooler, and a dialog that
    /// closes mid-way leaves the rest stranded with nobody to explain it.
    /// </summary>
    private void Busy(bool busy)
    {
        _busy = busy;
        if (Shell != null) Shell.Dismissible = !busy;
        // Release goes through Render, so the button comes back only if no blocker applies.
        if (busy) PrintButton.IsEnabled = false;
        else Render();
    }

    /// <summary>
    /// Invariant culture so ReadDouble reads it back: 40 shows as "40", 57.5 as "57.5".
    /// </summary>
    private static string Num(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private static double ReadDouble(string text, double fallback) =>
        double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    private static int ReadInt(string text, int fallback) =>
        int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;
}
