using System.Globalization;
using System.Text.Json;
using TellaVia.Core.Data;

namespace TellaVia.Core.Printing;

/// <summary>A label size in millimetres; it shows as "40×30".</summary>
public sealed record LabelSize(double WidthMm, double HeightMm)
{
    public override string ToString() =>
        WidthMm.ToString("0.##", CultureInfo.InvariantCulture) + "×" + HeightMm.ToString("0.##", CultureInfo.InvariantCulture);
}

/// <summary>A barcode label: its size, what it shows and how many to print.</summary>
public sealed record LabelSpec
{
    /// <summary>The narrowest bar (module) that shop scanners read reliably, in millimetres.</summary>
    public const double MinModuleMm = 0.19;

    /// <summary>The margin the label keeps on each side of the bars.</summary>
    private const double MarginMm = 1;

    public static IReadOnlyList<LabelSize> Presets { get; } = [new(38, 25), new(40, 30), new(50, 30), new(58, 40)];

    public double WidthMm { get; init; } = 40;
    public double HeightMm { get; init; } = 30;
    public int Copies { get; init; } = 1;
    public bool ShowStore { get; init; } = true;
    public bool ShowNumber { get; init; } = true;
    public bool ShowName { get; init; } = true;
    public bool ShowPrice { get; init; } = true;

    /// <summary>The store's default label from its settings JSON; the built-in label when it has none.</summary>
    public static LabelSpec FromStore(string? settings)
    {
        if (string.IsNullOrWhiteSpace(settings)) return new LabelSpec();
        try
        {
            return JsonSerializer.Deserialize<LabelSpec>(settings, LabelSettings.Json) ?? new LabelSpec();
        }
        catch (JsonException)
        {
            return new LabelSpec();
        }
    }

    public LabelSpec With(double widthMm, double heightMm) => this with { WidthMm = widthMm, HeightMm = heightMm };

    /// <summary>Whether the label is this preset's size, to a twentieth of a millimetre.</summary>
    public bool Matches(LabelSize size) =>
        Math.Abs(WidthMm - size.WidthMm) < 0.05 && Math.Abs(HeightMm - size.HeightMm) < 0.05;

    /// <summary>Whether a code of so many modules fits between the margins with bars a scanner reads.</summary>
    public bool Scannable(int modules) => modules > 0 && (WidthMm - 2 * MarginMm) / modules >= MinModuleMm;
}

/// <summary>The label this device last printed with.</summary>
public static class LabelSettings
{
    private const string Key = "label";
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The saved label, or <paramref name="fallback"/> (the store's) when this device saved none.</summary>
    public static LabelSpec Load(LabelSpec fallback)
    {
        using var db = PosDatabase.Open();
        return db.Setting(Key) is { } json ? JsonSerializer.Deserialize<LabelSpec>(json, Json) ?? fallback : fallback;
    }

    public static void Save(LabelSpec spec)
    {
        using var db = PosDatabase.Open();
        db.SetSetting(Key, JsonSerializer.Serialize(spec, Json));
        db.SaveChanges();
    }
}
