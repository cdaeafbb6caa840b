/*
 * Settings page where the user picks a cashier screen type and tunes how grid product cards look.
 * Each change is written straight to AppPrefs.Current and saved at once. Reload fills the
 * breadcrumb and the four type cards, then LoadGridOptions copies the stored preferences into the
 * radio buttons and redraws the sample card. The _loading flag is raised around that copy so the
 * Checked handlers it triggers do not write values back while the controls are only half set.
 * Page_SizeChanged switches the layout between side-by-side and stacked.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TellaVia.App.Localization;
using TellaVia.App.Theming;
using TellaVia.App.Views.Sales;

namespace TellaVia.App.Views.Settings;

public partial class CashierTypeView : UserControl
{
    /// <summary>
    /// True while code is setting controls from preferences; Type_Checked and GridOption_Changed
    /// return early while it is set.
    /// </summary>
    private bool _loading;
    public event System.EventHandler<int>? NavigateUp;

    public CashierTypeView()
    {
        InitializeComponent();
        // Breadcrumb clicks are re-raised as NavigateUp with the same index, so the host page
        // handles the actual navigation.
        Crumb.Navigated += (_, index) => NavigateUp?.Invoke(this, index);
        // Reload runs on every Loaded, so coming back to the page re-reads the preferences and the
        // current language.
        Loaded += (_, _) => Reload();
    }

    /// <summary>Columns for the type cards: four on wide pages, two otherwise.</summary>
    public int TypeColumns
    {
        get => (int)GetValue(TypeColumnsProperty);
        set => SetValue(TypeColumnsProperty, value);
    }

    public static readonly DependencyProperty TypeColumnsProperty =
        DependencyProperty.Register("TypeColumns", typeof(int), typeof(CashierTypeView),
            new PropertyMetadata(4));

    private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (PreviewPane is null) return;
        var width = e.NewSize.Width;
        // Card columns follow their own threshold: 1040 px or wider gives four, anything narrower
        // gives two. For example, 960 px gives two columns while the preview still sits beside the
        // options.
        TypeColumns = width >= 1040 ? 4 : 2;

        // Below 900 px the gap and preview columns shrink to zero and the options pane spans all
        // three columns. The preview then moves to row 1 under it, across the full width, with a
        // 16 px top margin.
        var stacked = width < 900;
        OptionsColumn.Width = new GridLength(1, GridUnitType.Star);
        PreviewGap.Width = new GridLength(stacked ? 0 : 24);
        PreviewColumn.Width = new GridLength(stacked ? 0 : 340);
        Grid.SetColumnSpan(OptionsPane, stacked ? 3 : 1);
        Grid.SetRow(PreviewPane, stacked ? 1 : 0);
        Grid.SetColumn(PreviewPane, stacked ? 0 : 2);
        Grid.SetColumnSpan(PreviewPane, stacked ? 3 : 1);
        PreviewPane.Margin = stacked ? new Thickness(0, 16, 0, 0) : new Thickness(0);
    }

    public void Reload()
    {
        _loading = true;
        Crumb.Set(L.Instance["nav.dashboard"], L.Instance["settings.index_title"],
                  L.Instance["settings.cashier_type_title"]);

        var current = AppPrefs.Current.CashierType;
        // Only grid and barcode are marked ready. Selected compares each key with the stored type,
        // so an unrecognised stored value leaves no card selected.
        Types.ItemsSource = new List<CashierTypeChoice>
        {
            Make("grid",    "settings.cashier_grid",    "settings.cashier_grid_desc", true, current),
            Make("barcode", "settings.cashier_barcode", "settings.cashier_barcode_desc", true, current),
            Make("tables",  "settings.cashier_tables",  "settings.cashier_tables_desc", false, current),
            Make("simple",  "settings.cashier_simple",  "settings.cashier_simple_desc", false, current),
        };
        // This still runs under _loading, so the IsChecked changes it makes are not saved back.
        LoadGridOptions();
        _loading = false;
    }

    /// <summary>Builds one cashier type card; ready choices can be selected.</summary>
    private static CashierTypeChoice Make(string key, string titleKey, string descKey,
        bool ready, string current) => new()
    {
        Key = key,
        Title = L.Instance[titleKey],
        Description = L.Instance[descKey],
        Ready = ready,
        Selected = key == current,
        Icon = Geometry.Parse(key switch
        {
            "grid"    => "M3,3 H10 V10 H3 Z M14,3 H21 V10 H14 Z M3,14 H10 V21 H3 Z M14,14 H21 V21 H14 Z",
            "barcode" => "M3,3 V21 M6,3 V21 M10,3 V21 M12,3 V21 M16,3 V21 M20,3 V21",
            "tables"  => "M6,6 H18 V18 H6 Z M9,3 H15 M9,21 H15 M3,9 V15 M21,9 V15",
            _         => "M3,4 H21 V17 H3 Z M8,21 H16 M12,17 V21",   // simple POS
        }),
    };

    private void Type_Checked(object sender, RoutedEventArgs e)
    {
        // The RadioButton's string Tag carries the type key. Anything else, or an event raised
        // during loading, is ignored.
        if (_loading || sender is not RadioButton { Tag: string key }) return;
        // Re-checking the current type saves nothing.
        if (key == AppPrefs.Current.CashierType) return;
        AppPrefs.Current.CashierType = key;
        SavePreferences();
        // These visibility rules duplicate the ones in LoadGridOptions; both places must change
        // together.
        GridOptions.Visibility = key == "grid" ? Visibility.Visible : Visibility.Collapsed;
        BarcodeInfo.Visibility = key == "barcode"
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Loads the grid customization options and refreshes the preview.</summary>
    private void LoadGridOptions()
    {
        var preferences = AppPrefs.Current;
        StyleOverlay.IsChecked = preferences.GridCardStyle == "overlay";
        // Any style other than "overlay", including null, shows as classic.
        StyleClassic.IsChecked = preferences.GridCardStyle != "overlay";
        SizeSmall.IsChecked = preferences.GridCardSize == "small";
        SizeLarge.IsChecked = preferences.GridCardSize == "large";
        // Medium is checked whenever neither small nor large is, so an unrecognised size value
        // shows as medium.
        SizeMedium.IsChecked = !SizeSmall.IsChecked == true && !SizeLarge.IsChecked == true;
        TextNormal.IsChecked = !preferences.GridLargeText;
        TextLarge.IsChecked = preferences.GridLargeText;
        ShowImages.IsChecked = preferences.GridShowImages;
        ShowStock.IsChecked = preferences.GridShowStock;

        GridOptions.Visibility = preferences.CashierType == "grid"
            ? Visibility.Visible : Visibility.Collapsed;
        BarcodeInfo.Visibility = preferences.CashierType == "barcode"
            ? Visibility.Visible : Visibility.Collapsed;
        RenderCardPreview();
    }

    /// <summary>Options are saved immediately and the preview is refreshed.</summary>
    private void GridOption_Changed(object sender, RoutedEventArgs e)
    {
        // The IsLoaded check skips events raised before the view is loaded.
        if (_loading || !IsLoaded) return;
        var preferences = AppPrefs.Current;
        // Every control is read back, not just the one that changed, so each change rewrites the
        // full set of grid options.
        preferences.GridCardStyle = StyleOverlay.IsChecked == true ? "overlay" : "classic";
        preferences.GridCardSize = SizeSmall.IsChecked == true ? "small"
                                 : SizeLarge.IsChecked == true ? "large" : "medium";
        preferences.GridLargeText = TextLarge.IsChecked == true;
        preferences.GridShowImages = ShowImages.IsChecked == true;
        preferences.GridShowStock = ShowStock.IsChecked == true;
        SavePreferences();
        RenderCardPreview();
    }

    private void ResetGrid_Click(object sender, RoutedEventArgs e)
    {
        var preferences = AppPrefs.Current;
        preferences.GridCardStyle = "classic";
        preferences.GridCardSize = "medium";
        preferences.GridLargeText = false;
        preferences.GridShowImages = true;
        preferences.GridShowStock = true;
        SavePreferences();
        // The defaults are already saved above. The flag stops LoadGridOptions' IsChecked updates
        // from re-entering GridOption_Changed and saving again.
        _loading = true;
        LoadGridOptions();
        _loading = false;
    }

    private static void SavePreferences() => AppPrefs.Current.Save();

    /// <summary>Shows a sample grid product card with the current appearance.</summary>
    private void RenderCardPreview()
    {
        // The sample photo is drawn in code: a 240x120 soft brand background, a rounded 68x75
        // brand block, and an inverse-coloured inner rectangle.
        var appearance = new GridCardAppearance(AppPrefs.Current);
        var art = new DrawingGroup();
        art.Children.Add(new GeometryDrawing(
            (Brush)FindResource("Brush.BrandSoft"), null,
            new RectangleGeometry(new Rect(0, 0, 240, 120))));
        art.Children.Add(new GeometryDrawing(
            (Brush)FindResource("Brush.Brand"), null,
            new RectangleGeometry(new Rect(86, 25, 68, 75), 8, 8)));
        art.Children.Add(new GeometryDrawing(
            (Brush)FindResource("Brush.InkInverse"), null,
            new RectangleGeometry(new Rect(99, 48, 42, 28), 4, 4)));

        // The tile is sized to the appearance's MinWidth. The initial and the currency text switch
        // to Arabic when the language is Arabic.
        CardPreview.Content = new ProductTile
        {
            Appearance = appearance,
            TileWidth = appearance.MinWidth,
            Initial = L.Instance.IsArabic ? "ق" : "C",
            Display = L.Instance["settings.grid_sample_name"],
            PriceText = L.Instance.IsArabic ? "25.00 ر.س" : "25.00 SAR",
            StockText = "18",
            Photo = new DrawingImage(art),
            Sellable = true,
        };

        // The same fallback as the radio buttons applies: any size other than small or large is
        // described as medium.
        var size = AppPrefs.Current.GridCardSize switch
        {
            "small" => "settings.grid_size_small",
            "large" => "settings.grid_size_large",
            _ => "settings.grid_size_medium",
        };
        PreviewSummary.Text =
            L.Instance[appearance.Overlay ? "settings.grid_style_overlay" : "settings.grid_style_classic"] + " · "
            + L.Instance[size] + " · "
            + L.Instance[AppPrefs.Current.GridLargeText ? "settings.grid_text_large" : "settings.grid_text_normal"];
        // The hint appears only when overlay style is chosen with images turned off.
        StyleImagesHint.Visibility = AppPrefs.Current.GridCardStyle == "overlay"
                                     && !AppPrefs.Current.GridShowImages
            ? Visibility.Visible : Visibility.Collapsed;
    }
}
