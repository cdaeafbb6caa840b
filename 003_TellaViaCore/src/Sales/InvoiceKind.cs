namespace TellaVia.Core.Sales;

/// <summary>What an invoice's kind number means.</summary>
public static class InvoiceKind
{
    public const int Sale = 1;
    public const int Quote = 2;
    public const int Draft = 16;

    /// <summary>Quotes and drafts carry no payment and no VAT; every other kind is a taxable sale.</summary>
    public static bool IsTaxable(int kind) => kind is not (Quote or Draft);
}
