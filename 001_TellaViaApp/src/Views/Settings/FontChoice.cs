namespace TellaVia.App.Views.Settings;

/// <summary>One installed font in the appearance page's font chips.</summary>
public sealed class FontChoice
{
    public string Name { get; init; } = "";
    public bool Selected { get; init; }
}
