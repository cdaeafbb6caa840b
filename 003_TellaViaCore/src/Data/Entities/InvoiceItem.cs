namespace TellaVia.Core.Data.Entities;

/// <summary>A line of an invoice issued on this device.</summary>
public sealed class InvoiceItem
{
    public long Id { get; set; }
    public string InvoiceUuid { get; set; } = "";
    /// <summary>Null for a manual item.</summary>
    public long? ProductId { get; set; }
    public string Name { get; set; } = "";
    public string? NameEn { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>VAT included, as the shelf shows it.</summary>
    public decimal UnitPrice { get; set; }
    /// <summary>Quantity × unit price, VAT included.</summary>
    public decimal Total { get; set; }
    /// <summary>The VAT in <see cref="Total"/>.</summary>
    public decimal Tax { get; set; }
    public string? Note { get; set; }
}
