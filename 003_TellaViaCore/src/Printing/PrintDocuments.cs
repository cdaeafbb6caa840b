using System.Text.Json;

namespace TellaVia.Core.Printing;

/// <summary>
/// Reading the print document: the JSON schema, version 1, that the platform and the till both
/// build an invoice's printout in. The readers never throw and never return null: a missing or
/// odd-shaped part reads as empty.
/// </summary>
public static class PrintDocuments
{
    /// <summary>
    /// Checks what every renderer relies on: version 1, a known paper, a direction, the column
    /// and line arrays, and for a receipt its width in millimetres.
    /// </summary>
    /// <exception cref="InvalidDataException">The document is not a valid version-1 document.</exception>
    public static void Validate(JsonElement doc)
    {
        static void Require(bool ok, string what)
        {
            if (!ok) throw new InvalidDataException("Invalid print document: " + what + ".");
        }
        Require(doc.ValueKind == JsonValueKind.Object, "not an object");
        Require(Part(doc, "v") is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var version) && version == 1,
            "version is not 1");
        var paper = Text(doc, "paper");
        Require(paper is "thermal" or "a4", "unknown paper");
        Require(Text(doc, "dir") is "ltr" or "rtl", "unknown direction");
        Require(Part(doc, "columns").ValueKind == JsonValueKind.Array, "no columns");
        Require(Part(doc, "lines").ValueKind == JsonValueKind.Array, "no lines");
        if (paper == "thermal")
            Require(Part(doc, "width_mm") is { ValueKind: JsonValueKind.Number } w && w.TryGetInt32(out var mm) && mm is 58 or 80,
                "a receipt needs width_mm 58 or 80");
    }

    /// <summary>The text of a string or number property; "" for anything else.</summary>
    public static string Text(JsonElement e, string key) => Part(e, key) switch
    {
        { ValueKind: JsonValueKind.String } s => s.GetString() ?? "",
        { ValueKind: JsonValueKind.Number } n => n.GetRawText(),
        _ => "",
    };

    /// <summary>The property, or an undefined element when <paramref name="e"/> is no object or lacks it.</summary>
    public static JsonElement Part(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var value) ? value : default;

    /// <summary>The items of an array; none for anything else.</summary>
    public static IEnumerable<JsonElement> Rows(JsonElement e) =>
        e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : [];
}
