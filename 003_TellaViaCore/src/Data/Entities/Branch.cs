using Microsoft.EntityFrameworkCore;

namespace TellaVia.Core.Data.Entities;

/// <summary>A branch of a store; branch ids are only unique within their store.</summary>
[PrimaryKey(nameof(StoreId), nameof(BranchId))]
public sealed class Branch
{
    public long StoreId { get; set; }
    public long BranchId { get; set; }
    public string? Name { get; set; }
    /// <summary>The platform's template code (0-9) that decides the default print template and language.</summary>
    public int InvoiceTemplate { get; set; }
}
