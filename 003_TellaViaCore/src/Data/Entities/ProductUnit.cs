namespace TellaVia.Core.Data.Entities;

/// <summary>A package a product also sells in (a case, a pot), with its own barcode and price.</summary>
public sealed class ProductUnit
{
    public long Id { get; set; }
    public long ProductId { get; set; }
    public string Name { get; set; } = "";
    public string? NameEn { get; set; }
    public string? Number { get; set; }
    public decimal Price { get; set; }
}
