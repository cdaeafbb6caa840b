using System.Net;
using System.Text.RegularExpressions;

namespace TellaVia.Core.Printing;

/// <summary>Template notes are HTML from the platform's editor; printers want their words.</summary>
public static partial class HtmlText
{
    /// <summary>
    /// The text with line breaks where the HTML broke lines, entities decoded and spaces
    /// collapsed; null when nothing is left.
    /// </summary>
    public static string? Plain(string html)
    {
        var text = Breaks().Replace(html, "\n");
        text = WebUtility.HtmlDecode(Tags().Replace(text, ""));
        var lines = text.Split('\n')
            .Select(line => Spaces().Replace(line, " ").Trim())
            .Where(line => line.Length > 0);
        var plain = string.Join("\n", lines);
        return plain.Length > 0 ? plain : null;
    }

    [GeneratedRegex(@"<\s*br\s*/?\s*>|<\s*/\s*(p|div|li|h[1-6]|tr)\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex Breaks();

    [GeneratedRegex("<[^>]*>")]
    private static partial Regex Tags();

    [GeneratedRegex(@"[ \t\r\u00A0]+")]
    private static partial Regex Spaces();
}
