using System.ComponentModel.DataAnnotations;

namespace TellaVia.Core.Data.Entities;

/// <summary>An invoice issued on this device.</summary>
public sealed class Invoice
{
    [Key] public string LocalUuid { get; set; } = "";
    public long StoreId { get; set; }
    public long BranchId { get; set; }
    /// <summary>The platform's id once uploaded.</summary>
    public string? ServerUuid { get; set; }
    /// <summary>"synced", "syncing", "failed", anything else is queued.</summary>
    public string Status { get; set; } = "queued";
    public int? OrderNumber { get; set; }
    /// <summary>"takeaway", "dine_in" or null.</summary>
    public string? OrderType { get; set; }
}
