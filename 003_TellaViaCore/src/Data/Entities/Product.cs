namespace TellaVia.Core.Data.Entities;

/// <summary>A catalogue product.</summary>
public sealed class Product
{
    public long Id { get; set; }
    public long StoreId { get; set; }
    public long? CategoryId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Blank means <see cref="Name"/>.</summary>
    public string? NameEn { get; set; }
    /// <summary>The product's barcode.</summary>
    public string? Number { get; set; }
    public decimal Price { get; set; }
    /// <summary>The picture's file name in the image cache.</summary>
    public string? Image { get; set; }
    /// <summary>The quantity on hand as the platform last synced it; null where it keeps no count.</summary>
    public decimal? Stock { get; set; }
}
