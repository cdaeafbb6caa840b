using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;

namespace TellaVia.App.Localization;

/// <summary>
/// The till's phrases, Arabic and English, from the string tables embedded in the App. XAML binds
/// the instance's indexer as [key], so a language change raises "Item[]"; the instance also
/// publishes each phrase as an application resource, so {DynamicResource key} finds it.
/// </summary>
public sealed partial class L : INotifyPropertyChanged
{
    private static readonly ConcurrentDictionary<string, L> Sets = new();

    private IReadOnlyDictionary<string, string> _phrases;

    private L(string language)
    {
        Language = language;
        _phrases = Read(language);
    }

    /// <summary>The interface language's phrases.</summary>
    public static L Instance { get; } = new("ar");

    /// <summary>"ar" or "en".</summary>
    public string Language { get; private set; }

    public bool IsArabic => Language == "ar";

    public FlowDirection Flow => IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>The phrase; a key no table has shows as itself, so a gap is seen rather than blank.</summary>
    public string this[string key] => _phrases.TryGetValue(key, out var text) ? text : key;

    public event EventHandler? LanguageChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The phrase with each :name placeholder replaced by the argument of that name.</summary>
    public string T(string key, params (string Name, object Value)[] args) =>
        Placeholder().Replace(this[key], m =>
        {
            foreach (var (name, value) in args)
                if (name == m.Groups[1].Value) return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            return m.Value;
        });

    /// <summary>Switches the interface language ("ar" unless "en").</summary>
    public void Load(string language)
    {
        Language = language == "en" ? "en" : "ar";
        _phrases = Read(Language);
        if (Application.Current is { } app)
            foreach (var (key, text) in _phrases) app.Resources[key] = text;
        foreach (var name in new[] { "Item[]", nameof(Language), nameof(IsArabic), nameof(Flow) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The phrases of one language, for a document printed in it; the interface keeps its own.</summary>
    public static L For(string language) => Sets.GetOrAdd(language == "en" ? "en" : "ar", l => new L(l));

    private static Dictionary<string, string> Read(string language)
    {
        using var table = typeof(L).Assembly.GetManifestResourceStream(language + ".json")
            ?? throw new InvalidOperationException("No string table for " + language);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(table)!;
    }

    [GeneratedRegex(":([a-z_]+)")]
    private static partial Regex Placeholder();
}
