using System.Text.Json;

namespace TellaVia.Core.Printing;

/// <summary>A store's template settings (the platform's JSON of flags) and the picture sizes they imply.</summary>
public sealed class ReceiptSettings
{
    private readonly Dictionary<string, bool> _flags;
    private readonly Dictionary<string, string> _texts;
    private readonly bool _detailed;

    private ReceiptSettings(Dictionary<string, bool> flags, Dictionary<string, string> texts, bool detailed)
    {
        _flags = flags;
        _texts = texts;
        _detailed = detailed;
    }

    public double LogoWidth { get; private init; }
    public double LogoHeight { get; private init; }
    public double SignatureHeight { get; private init; }
    public double StampHeight { get; private init; }

    /// <param name="contents">The store's settings for the template, JSON; null or malformed reads as none.</param>
    /// <param name="overrides">Settings that win over <paramref name="contents"/>, such as a branch's own.</param>
    /// <param name="scalePercent">Scales the pictures; 0 is 100.</param>
    /// <param name="showLogo">False leaves no room for a logo.</param>
    /// <param name="widthMm">The paper the sizes are for: pictures shrink on 58 mm paper.</param>
    /// <param name="detailed">The detailed template shows product pictures unless told not to.</param>
    public static ReceiptSettings From(string? contents, string? overrides, int scalePercent, bool showLogo, int widthMm,
        string? logoSize, string? signatureSize, string? stampSize, bool detailed)
    {
        var (flags, texts) = Read(contents);
        var (overriding, overridingTexts) = Read(overrides);
        foreach (var (key, on) in overriding) flags[key] = on;
        foreach (var (key, text) in overridingTexts) texts[key] = text;
        var scale = (scalePercent > 0 ? scalePercent / 100.0 : 1) * (widthMm == 58 ? 0.72 : 1);
        double Size(string? name, double small, double medium, double large) =>
            scale * (name switch { "small" => small, "large" => large, _ => medium });
        return new ReceiptSettings(flags, texts, detailed)
        {
            LogoWidth = showLogo ? Size(logoSize, 120, 160, 220) : 0,
            LogoHeight = showLogo ? Size(logoSize, 50, 70, 95) : 0,
            SignatureHeight = Size(signatureSize, 40, 60, 80),
            StampHeight = Size(stampSize, 60, 80, 100),
        };
    }

    /// <summary>Whether a flag is on: "order_number", "product_image", "barcode", ….</summary>
    public bool On(string key) =>
        _flags.TryGetValue(key, out var on) ? on : key == "product_image" && _detailed;

    /// <summary>A text setting ("notes", "footer": HTML), or null.</summary>
    public string? Text(string key) => _texts.GetValueOrDefault(key);

    private static (Dictionary<string, bool> Flags, Dictionary<string, string> Texts) Read(string? json)
    {
        var flags = new Dictionary<string, bool>(StringComparer.Ordinal);
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json)) return (flags, texts);
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return (flags, texts);
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                if (p.Value.ValueKind is JsonValueKind.True or JsonValueKind.False) flags[p.Name] = p.Value.GetBoolean();
                else if (p.Value.ValueKind == JsonValueKind.String) texts[p.Name] = p.Value.GetString()!;
            }
        }
        catch (JsonException)
        {
            // Settings the platform garbled print with the defaults.
        }
        return (flags, texts);
    }
}
