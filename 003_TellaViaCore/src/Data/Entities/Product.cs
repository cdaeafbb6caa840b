namespace TellaVia.Core.Data.Entities;

/// <summary>A catalogue product.</summary>
public sealed class Product
{
    public long Id { get; set; }
    public long StoreId { get; set; }
    /// <summary>The picture's file name in the image cache.</summary>
    public string? Image { get; set; }
}
