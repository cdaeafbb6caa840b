namespace TellaVia.Core.Printing;

/// <summary>Code 128 (set B): the barcode of invoice numbers and product labels.</summary>
public static class Code128
{
    /// <summary>Bar and space widths of the symbols 0 to 106 (106 is the stop).</summary>
    private static readonly string[] Patterns =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];

    private const int StartB = 104, Stop = 106;

    /// <summary>
    /// The modules, true for a bar: start B, the characters, the check symbol and the stop, with
    /// no quiet zone. Null for empty text or text with a character outside printable ASCII.
    /// </summary>
    public static bool[]? Modules(string text)
    {
        if (text.Length == 0 || text.Any(c => c is < ' ' or > '~')) return null;
        var symbols = new List<int> { StartB };
        symbols.AddRange(text.Select(c => c - ' '));
        // The check symbol weighs each data symbol by its position; the start counts once.
        symbols.Add(symbols.Select((value, position) => value * Math.Max(1, position)).Sum() % 103);
        symbols.Add(Stop);
        var modules = new List<bool>();
        foreach (var pattern in symbols.Select(s => Patterns[s]))
            for (var i = 0; i < pattern.Length; i++)
                modules.AddRange(Enumerable.Repeat(i % 2 == 0, pattern[i] - '0'));
        return modules.ToArray();
    }
}
