using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace TellaVia.App.Theming;

/// <summary>
/// User preferences persisted to %APPDATA%\TellaVia\prefs.json, kept per user.
/// Loaded once at startup; changes are written back through Save.
/// </summary>
public sealed class AppPrefs
{
    static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TellaVia");
    static readonly string FilePath = Path.Combine(Dir, "prefs.json");

    public static AppPrefs Current { get; private set; } = new();

    [JsonPropertyName("language")] public string Language { get; set; } = "ar";
    [JsonPropertyName("theme")] public AppTheme Theme { get; set; }
    [JsonPropertyName("font")] public string Font { get; set; } = "Segoe UI";
    [JsonPropertyName("gridLargeText")] public bool GridLargeText { get; set; }
    [JsonPropertyName("sounds")] public bool Sounds { get; set; } = true;
    [JsonPropertyName("sidebarCollapsed")] public bool SidebarCollapsed { get; set; }
    [JsonPropertyName("rememberedEmail")] public string? RememberedEmail { get; set; }
    [JsonPropertyName("cashierType")] public string CashierType { get; set; } = "grid"; // "grid" | "list"
    [JsonPropertyName("lastQuickUserId")] public long LastQuickUserId { get; set; }
    [JsonPropertyName("quickBannerDismissed")] public bool QuickBannerDismissed { get; set; }
    [JsonPropertyName("gridCardSize")] public string GridCardSize { get; set; } = "medium"; // small | medium | large
    [JsonPropertyName("gridShowImages")] public bool GridShowImages { get; set; } = true;
    [JsonPropertyName("gridShowStock")] public bool GridShowStock { get; set; } = true;
    [JsonPropertyName("gridCardStyle")] public string GridCardStyle { get; set; } = "classic"; // classic | overlay
    [JsonPropertyName("showNumpad")] public bool ShowNumpad { get; set; }
    /// <summary>Global app zoom, percent (80–120).</summary>
    [JsonPropertyName("uiScale")] public int UiScale { get; set; } = 90; // default 90%
    /// <summary>
    /// Out-of-range values in the file are clamped rather than rejected. For example, 150 gives a
    /// scale of 1.2, 50 gives 0.8, and the default of 90 gives 0.9.
    /// </summary>
    [JsonIgnore] public double Scale => Math.Clamp(UiScale, 80, 120) / 100.0;

    public static void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) { Current = new AppPrefs(); return; }
            // A JSON "null" body deserializes to null and falls back to defaults. Keys missing
            // from the file keep the initializer defaults, so older files still load.
            Current = JsonSerializer.Deserialize<AppPrefs>(File.ReadAllText(FilePath)) ?? new AppPrefs();
        }
        catch { Current = new AppPrefs(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* preferences are non-critical */ }
    }
}

/// <summary>
/// Font selection. Every Arabic-capable family installed on the machine is picked
/// up from Fonts.SystemFontFamilies. The scan runs lazily on first use, since
/// enumerating all system fonts takes a moment.
///
/// The active family is published as the application resource "Font.Ui".
/// </summary>
public static class FontManager
{
    public const string Default = "Segoe UI";
    public const string ResourceKey = "Font.Ui";

    static List<string>? _available;
    public static string Current { get; private set; } = Default;

    /// <summary>Families that cover Arabic, preferred ones first, then the rest
    /// alphabetically; falls back to the default when none are found.</summary>
    public static IReadOnlyList<string> Available => _available ??= Scan();

    /// <summary>Raised after the active family changes, so code that read it
    /// directly can refresh.</summary>
    public static event EventHandler? FontChanged;

    public static void Apply(string family)
    {
        var resolved = string.IsNullOrWhiteSpace(family) ? Default : family.Trim();
        // A stored family that is not installed, or not Arabic-capable, reverts to the default.
        if (!Available.Contains(resolved)) resolved = Default;
        Current = resolved;
        var app = System.Windows.Application.Current;
        // Replacing the resource entry updates every DynamicResource binding to "Font.Ui". Before
        // an Application exists, only Current is set.
        if (app != null) app.Resources[ResourceKey] = new FontFamily(resolved);
        FontChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Re-applies the family held in the prefs.</summary>
    public static void Restore() => Apply(AppPrefs.Current.Font);

    /// <summary>Applies a pick from the settings combo and remembers it.</summary>
    public static void Save(string family)
    {
        Apply(family);
        // This stores the resolved family, not the raw input, so the prefs never keep a name that
        // Apply rejected.
        AppPrefs.Current.Font = Current;
        AppPrefs.Current.Save();
    }

    /// <summary>Preferred order first, then every other Arabic-capable family
    /// alphabetically.</summary>
    static readonly string[] Preferred = ["Cairo", "Readex Pro", "Tajawal", "Almarai", "IBM Plex Sans Arabic", "Segoe UI"];

    static List<string> Scan()
    {
        var all = new List<string>();
        foreach (var family in Fonts.SystemFontFamilies)
        {
            var name = Name(family);
            if (name.Length == 0) continue;
            // A family can appear more than once under the same name, so duplicates are skipped to
            // keep the list unique.
            if (CoversArabic(family) && !all.Contains(name)) all.Add(name);
        }
        // This keeps the Preferred order, but only for families that are actually installed.
        var ordered = Preferred.Where(all.Contains).ToList();
        var rest = all.Except(ordered).OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
        var result = ordered.Concat(rest).ToList();
        // The fallback guarantees the list is never empty, which the settings combo relies on.
        if (result.Count == 0) result.Add(Default);
        return result;
    }

    /// <summary>The English family name, falling back to any other name or the
    /// family source.</summary>
    static string Name(FontFamily family)
    {
        var names = family.FamilyNames;
        // The en-us name is tried first so that names stay stable across system languages.
        if (names.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage("en-us"), out var n) && !string.IsNullOrWhiteSpace(n)) return n;
        // The family source may be a path ending in "#Family", so the part after the last '#' is
        // used.
        return names.Values.FirstOrDefault() ?? family.Source.Split('#').LastOrDefault() ?? "";
    }

    /// <summary>Whether the first typeface with glyph data maps the Arabic
    /// letters meem and alef.</summary>
    static bool CoversArabic(FontFamily family)
    {
        try
        {
            foreach (var tf in family.GetTypefaces())
            {
                // The check looks only at the first typeface that yields glyph data; later faces
                // are not consulted.
                if (!tf.TryGetGlyphTypeface(out var gt)) continue;
                return gt.CharacterToGlyphMap.ContainsKey(0x0645) && gt.CharacterToGlyphMap.ContainsKey(0x0627);
            }
        }
        catch { }
        return false;
    }

    /// <summary>Preview text mixing Arabic words, Latin letters and digits.</summary>
    public static string Sample => "أهلا بك · TellaVia · 1,234.56";
}

/// <summary>Sale-grid tile sizing/contents taken from prefs.</summary>
public sealed class GridCardAppearance
{
    public double MinWidth { get; }
    public double ImageHeight { get; }
    public double NameFontSize { get; }
    public double NameMaxHeight { get; }
    public double PriceFontSize { get; }
    public Visibility ImageVisibility { get; }
    public Visibility StockVisibility { get; }
    public bool Overlay { get; }
    public double CardHeight { get; }
    public Thickness CardPadding { get; }
    /// <summary>Photo width worth decoding at this card size: 200 for classic tiles,
    /// 420 for overlay covers.</summary>
    public int PhotoWidth => Overlay ? 420 : 200;

    public GridCardAppearance(AppPrefs prefs)
    {
        (MinWidth, ImageHeight) = prefs.GridCardSize switch { "small" => (152.0, 74.0), "large" => (232.0, 114.0), _ => (192.0, 90.0) };
        NameFontSize = prefs.GridLargeText ? 16 : 12.5;
        NameMaxHeight = prefs.GridLargeText ? 50 : 38;
        PriceFontSize = prefs.GridLargeText ? 17 : 13.5;
        ImageVisibility = prefs.GridShowImages ? Visibility.Visible : Visibility.Collapsed;
        StockVisibility = prefs.GridShowStock ? Visibility.Visible : Visibility.Collapsed;
        // Overlay only applies while photos are shown — a photo-less tile uses the
        // classic layout.
        Overlay = prefs.GridShowImages && prefs.GridCardStyle == "overlay";
        // NaN leaves the height to WPF layout for classic tiles. Overlay tiles get a fixed height:
        // a large card with large text is 226 + 14 = 240.
        CardHeight = Overlay ? (prefs.GridCardSize switch { "small" => 150, "large" => 226, _ => 186 }) + (prefs.GridLargeText ? 14 : 0) : double.NaN;
        CardPadding = new Thickness(Overlay ? 0 : 10);
    }
}

/// <summary>
/// Tiny WAV beeps, synthesized in memory without shipping asset files. Success
/// is a quick high ping, error a longer low tone. No-ops when disabled in prefs,
/// so callers never need to check.
/// </summary>
public static class Sounds
{
    const int SampleRate = 44_100;

    // One buffer per sound, built once.
    static readonly System.Media.SoundPlayer Ok = Build(1760, 55);
    static readonly System.Media.SoundPlayer Bad = Build(220, 180);

    public static void Success() => Play(Ok);
    public static void Error() => Play(Bad);

    static void Play(System.Media.SoundPlayer player)
    {
        // The pref is read on every call, so toggling sounds takes effect immediately.
        if (!AppPrefs.Current.Sounds) return;
        try { player.Play(); }
        catch { /* no audio device is not worth surfacing to the cashier */ }
    }

    static System.Media.SoundPlayer Build(double frequency, int milliseconds)
    {
        // Integer division truncates here. A 55 ms beep gives 44,100 × 55 / 1000 = 2,425 samples,
        // or 4,850 bytes. The 180 ms tone gives 7,938 samples.
        var count = SampleRate * milliseconds / 1000;
        var pcm = new byte[count * 2];
        // The ramp is an eighth of the length, so 2,425 samples give a 303-sample fade. The
        // minimum of 1 keeps the division below from dividing by zero on very short sounds.
        var ramp = Math.Max(1, count / 8); // fade edges so there are no clicks
        for (var i = 0; i < count; i++)
        {
            double envelope = 1;
            if (i < ramp) envelope = (double)i / ramp;
            else if (i > count - ramp) envelope = (double)(count - i) / ramp;
            // Each sample is a sine scaled by the fade envelope and capped at 35% of full scale,
            // so the peak is about 11,468 out of 32,767.
            var sample = (short)(Math.Sin(2 * Math.PI * frequency * i / SampleRate) * envelope * 0.35 * short.MaxValue);
            // The 16-bit sample is stored low byte first, which is the little-endian order that
            // PCM WAV data uses.
            pcm[i * 2] = (byte)(sample & 0xFF);
            pcm[i * 2 + 1] = (byte)(sample >> 8);
        }
        var stream = new MemoryStream();
        // leaveOpen is true so that disposing the writer does not close the stream the player
        // still reads from.
        using (var w = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
        {
            // The RIFF size counts everything after this field: 36 header bytes plus the PCM data.
            // For the success beep that is 36 + 4,850 = 4,886.
            w.Write("RIFF"u8); w.Write(36 + pcm.Length);
            w.Write("WAVE"u8); w.Write("fmt "u8);
            w.Write(16); w.Write((short)1); w.Write((short)1); // PCM, mono
            // The byte rate is 44,100 × 2 = 88,200 for 16-bit mono. Block align is 2 bytes and
            // there are 16 bits per sample.
            w.Write(SampleRate); w.Write(SampleRate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(pcm.Length); w.Write(pcm);
        }
        // The stream is rewound because the player reads from the current position, which is at
        // the end after writing.
        stream.Position = 0;
        return new System.Media.SoundPlayer(stream);
    }
}
