using Microsoft.EntityFrameworkCore;

namespace TellaVia.Core.Data.Entities;

/// <summary>A store's settings for one print template type.</summary>
[PrimaryKey(nameof(StoreId), nameof(Type))]
public sealed class TemplateInvoice
{
    public long StoreId { get; set; }
    public int Type { get; set; }
    /// <summary>The platform's settings JSON.</summary>
    public string? Contents { get; set; }
}
