using System.ComponentModel.DataAnnotations;

namespace TellaVia.Core.Data.Entities;

/// <summary>A cashier's shift: the cash drawer from opening to closing.</summary>
public sealed class CashierBox
{
    [Key] public long LocalId { get; set; }
    public long UserId { get; set; }
    public long StoreId { get; set; }
    public long BranchId { get; set; }
    /// <summary>The platform's id of the shift, once it knows it.</summary>
    public long? ServerId { get; set; }
    /// <summary>1 open, 2 closed, 3 parked.</summary>
    public int Status { get; set; }
    /// <summary>UTC.</summary>
    public DateTime? OpenedAt { get; set; }
    /// <summary>UTC.</summary>
    public DateTime? ClosedAt { get; set; }
    /// <summary>The cash in the drawer at opening.</summary>
    public decimal StartAmount { get; set; }
    /// <summary>All cash put into the drawer during the shift; itemised deposits are PosExpense rows.</summary>
    public decimal CashIn { get; set; }
    public decimal? CountedCash { get; set; }
    /// <summary>Counted less expected; negative is a shortage.</summary>
    public decimal? Variance { get; set; }
    public string? VarianceReason { get; set; }
    /// <summary>The cash counted when the shift was parked.</summary>
    public decimal? ParkedCash { get; set; }
    /// <summary>The recount at resuming less <see cref="ParkedCash"/>.</summary>
    public decimal? ResumeVariance { get; set; }
    /// <summary>"synced", "failed", anything else is queued.</summary>
    public string? SyncStatus { get; set; }
}
