using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Sync;

namespace TellaVia.Core.Sales;

/// <summary>A product as its tile and its page show it.</summary>
public sealed record CatalogProduct
{
    public long Id { get; init; }
    public long? CategoryId { get; init; }
    /// <summary>The picture's file name in the image cache.</summary>
    public string? Image { get; init; }
    /// <summary>The product's barcode.</summary>
    public string? Number { get; init; }
    public string Name { get; init; } = "";
    public string? NameEn { get; init; }
    public decimal Price { get; init; }
    /// <summary>The quantity on hand; null when the platform keeps no count.</summary>
    public decimal? Stock { get; init; }
}

/// <summary>A package a product also sells in, as its product page lists it.</summary>
public sealed record CatalogUnit
{
    public string? Number { get; init; }
    public string Name { get; init; } = "";
    public string? NameEn { get; init; }
    public decimal Price { get; init; }
}

/// <summary>The device store's catalogue, as last synced.</summary>
public static class CatalogService
{
    public static IReadOnlyList<Category> Categories()
    {
        var (storeId, _) = DeviceScope.Resolve();
        using var db = PosDatabase.Open();
        return db.Categories.AsNoTracking().Where(c => c.StoreId == storeId).OrderBy(c => c.Name).ToList();
    }

    /// <summary>The store's products, of one category or of all, by name.</summary>
    public static IReadOnlyList<CatalogProduct> Products(long? categoryId)
    {
        var (storeId, _) = DeviceScope.Resolve();
        using var db = PosDatabase.Open();
        return db.Products.AsNoTracking()
            .Where(p => p.StoreId == storeId && (categoryId == null || p.CategoryId == categoryId))
            .OrderBy(p => p.Name)
            .AsEnumerable()
            .Select(Of)
            .ToList();
    }

    /// <summary>
    /// The product a scanned barcode names: a product's own, or a package's, which sells the
    /// product at the package's price under both names. Null for a code the catalogue lacks.
    /// </summary>
    public static CatalogProduct? ByNumber(string number)
    {
        var (storeId, _) = DeviceScope.Resolve();
        using var db = PosDatabase.Open();
        var code = number.Trim();
        if (db.Products.AsNoTracking().FirstOrDefault(p => p.StoreId == storeId && p.Number == code) is { } product)
            return Of(product);
        var unit = db.ProductUnits.AsNoTracking().FirstOrDefault(u => u.Number == code);
        var owner = unit is null ? null : db.Products.AsNoTracking().FirstOrDefault(p => p.Id == unit.ProductId && p.StoreId == storeId);
        return owner is null ? null : Of(owner) with
        {
            Number = unit!.Number,
            Name = owner.Name + " — " + unit.Name,
            NameEn = string.IsNullOrWhiteSpace(owner.NameEn) ? null : owner.NameEn + " — " + (unit.NameEn ?? unit.Name),
            Price = unit.Price,
        };
    }

    private static CatalogProduct Of(Product p) => new()
    {
        Id = p.Id, CategoryId = p.CategoryId, Image = p.Image, Number = p.Number, Name = p.Name, NameEn = p.NameEn, Price = p.Price, Stock = p.Stock,
    };
}
