namespace TellaVia.App.Localization;

/// <summary>Direction marks for text that must read left to right inside the Arabic interface.</summary>
public static class Bidi
{
    /// <summary>
    /// Embeds the text left to right (LRE … PDF), so numbers, codes and Latin keep their order in
    /// an Arabic line; WPF honours embeddings where it ignores the newer isolates.
    /// </summary>
    public static string Ltr(string text) => "\u202A" + text + "\u202C";
}
