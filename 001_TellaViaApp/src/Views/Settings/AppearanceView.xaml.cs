/*
 * Shows the stored appearance preferences as checked chips and applies and saves each choice the
 * user makes. Reload runs on every Loaded event and sets a guard flag while it checks chips in
 * code, so the change handlers don't treat those checks as user clicks. Each handler reads the
 * chip's Tag, applies the value through the theme, language or font manager or the preference
 * store, then saves. The file also defines a choice item that raises a change notification when
 * its Selected flag flips.
 */
using TellaVia.App.Controls;
using TellaVia.App.Localization;
using TellaVia.App.Theming;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TellaVia.App.Views.Settings;

public partial class AppearanceView : UserControl
{
    // E16.5 — interface size, light/dark, Arabic/English, sounds, and system font choice.
    private static readonly int[] ScaleSteps = { 80, 90, 100, 110, 120 };
    /// <summary>
    /// Set only during Reload. The theme, language, sound and font handlers return early while it
    /// is true. Scale_Checked does not check it.
    /// </summary>
    private bool _loading;

    public event EventHandler<int>? NavigateUp;   // E16.8 — breadcrumb back-nav

    public AppearanceView()
    {
        InitializeComponent();
        // Passes the clicked breadcrumb index on to NavigateUp subscribers.
        Crumb.Navigated += (_, i) => NavigateUp?.Invoke(this, i);
        // Reloading on every Loaded lets the chips show the current state each time the view is
        // shown again.
        Loaded += (_, _) => Reload();
    }

    public void Reload()
    {
        _loading = true;
        Crumb.Set(L.Instance["nav.dashboard"], L.Instance["settings.index_title"], L.Instance["settings.appearance_title"]);  // E16.8

        BuildScaleChips();
        // Any effective theme other than Dark checks the Light chip, so exactly one of the two
        // chips is checked.
        LightChip.IsChecked = ThemeManager.Effective != AppTheme.Dark;
        DarkChip.IsChecked = ThemeManager.Effective == AppTheme.Dark;
        ArChip.IsChecked = L.Instance.IsArabic;
        EnChip.IsChecked = !L.Instance.IsArabic;
        SoundOnChip.IsChecked = AppPrefs.Current.Sounds;
        SoundOffChip.IsChecked = !AppPrefs.Current.Sounds;

        var fonts = FontManager.Available;
        FontList.ItemsSource = fonts.Select(f => new FontChoice { Name = f, Selected = f == FontManager.Current }).ToList();
        // The note is hidden when at least one of these named fonts is available.
        var hasArabic = fonts.Any(f => f is "Cairo" or "Readex Pro" or "Tajawal" or "Almarai" or "IBM Plex Sans Arabic");
        FontNote.Visibility = hasArabic ? Visibility.Collapsed : Visibility.Visible;

        _loading = false;
    }

    private void BuildScaleChips()
    {
        // Clearing first stops repeated Reload calls from adding duplicate chips.
        ScaleChips.Children.Clear();
        foreach (var pct in ScaleSteps)
        {
            var rb = new RadioButton
            {
                GroupName = "Scale",
                Style = (Style)FindResource("Chip.Toggle"),
                Tag = pct,
                Content = pct.ToString(CultureInfo.InvariantCulture) + "%",
                IsChecked = pct == AppPrefs.Current.UiScale,
            };
            // The handler is attached after IsChecked has been set, so building a pre-checked chip
            // does not trigger a save.
            rb.Checked += Scale_Checked;
            ScaleChips.Children.Add(rb);
        }
    }

    private void Scale_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores a chip whose value is already stored, for example 100 when UiScale is already
        // 100.
        if ((sender as RadioButton)?.Tag is not int pct || pct == AppPrefs.Current.UiScale) return;
        AppPrefs.Current.UiScale = pct;
        AppPrefs.Current.Save();
        (Window.GetWindow(this) as MainWindow)?.ApplyUiScale();
    }

    private void Theme_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not RadioButton { Tag: string t }) return;
        // Any tag other than "dark" selects Light.
        ThemeManager.Apply(t == "dark" ? AppTheme.Dark : AppTheme.Light);
        AppPrefs.Current.Theme = ThemeManager.Current;
        AppPrefs.Current.Save();
    }

    private void Lang_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not RadioButton { Tag: string lang }) return;
        if (lang == L.Instance.Language) return;
        L.Instance.Load(lang);
        AppPrefs.Current.Language = lang;
        AppPrefs.Current.Save();
    }

    private void Sound_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not RadioButton { Tag: string s }) return;
        AppPrefs.Current.Sounds = s == "on";
        AppPrefs.Current.Save();
        // Plays only when sounds are switched on, as confirmation.
        if (AppPrefs.Current.Sounds) Theming.Sounds.Success();   // bip on a fresh enable
    }

    private void Font_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not RadioButton { Tag: string f }) return;
        if (f == FontManager.Current) return;
        FontManager.Save(f);
    }
}

/// <summary>One entry for the cashier-type chooser (E36.9).</summary>
public sealed class CashierTypeChoice : INotifyPropertyChanged
{
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public Geometry Icon { get; init; } = Geometry.Empty;
    public bool Ready { get; init; }
    private bool _selected;
    /// <summary>
    /// Raises PropertyChanged only when the value actually changes.
    /// </summary>
    public bool Selected { get => _selected; set { if (_selected != value) { _selected = value; Raise(nameof(Selected)); } } }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
