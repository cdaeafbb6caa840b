namespace TellaVia.Core.Printing;

/// <summary>A print template: its type number, paper ("thermal" or "a4") and names.</summary>
public sealed record InvoiceTemplate(int Type, string Paper, string FamilyName, string NameEn, string NameAr)
{
    public string Name(string language) => language == "en" ? NameEn : NameAr;

    /// <summary>The layout family a renderer draws it with, per language.</summary>
    public string Family(string language) => FamilyName + "." + (language == "en" ? "en" : "ar");
}

/// <summary>
/// The templates an invoice prints with. Type 1, the receipt, is the only thermal one; 2 and 5
/// (detailed, with pictures; it reads type 2's settings when it has none) print a sale on A4; 4
/// prints an issuance such as a quote.
/// </summary>
public static class InvoiceTemplates
{
    public static IReadOnlyList<InvoiceTemplate> All { get; } =
    [
        new(1, "thermal", "receipt", "Receipt", "إيصال حراري"),
        new(2, "a4", "simplified", "Simplified tax invoice (A4)", "فاتورة ضريبية مبسطة (A4)"),
        new(4, "a4", "issuance", "Quotation (A4)", "عرض سعر (A4)"),
        new(5, "a4", "detailed", "Detailed invoice (A4)", "فاتورة مفصّلة (A4)"),
    ];

    /// <summary>The template; an unknown type is refused.</summary>
    public static InvoiceTemplate Get(int type) =>
        All.FirstOrDefault(t => t.Type == type) ?? throw new InvalidDataException($"Unknown print template {type}.");

    /// <summary>Whether a template may print an invoice of the kind: 2 (an issuance) prints on 4 only; any other on 1, 2 or 5.</summary>
    public static bool Allowed(int type, int kind) => kind == 2 ? type == 4 : type is 1 or 2 or 5;
}
