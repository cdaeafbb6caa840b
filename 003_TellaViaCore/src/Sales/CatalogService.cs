using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Sync;

namespace TellaVia.Core.Sales;

/// <summary>A product as its page shows it.</summary>
public sealed record CatalogProduct
{
    /// <summary>The product's barcode.</summary>
    public string? Number { get; init; }
    public string Name { get; init; } = "";
    public string? NameEn { get; init; }
    public decimal Price { get; init; }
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
}
