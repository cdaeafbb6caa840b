namespace TellaVia.Core.Data.Entities;

/// <summary>A product category of the catalogue.</summary>
public sealed class Category
{
    public long Id { get; set; }
    public long StoreId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Blank means <see cref="Name"/>.</summary>
    public string? NameEn { get; set; }
}
