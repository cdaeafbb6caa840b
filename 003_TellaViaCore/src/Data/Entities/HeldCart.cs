using System.ComponentModel.DataAnnotations;

namespace TellaVia.Core.Data.Entities;

/// <summary>A sale put aside to serve the next customer, recalled later.</summary>
public sealed class HeldCart
{
    [Key] public long LocalId { get; set; }
    public long StoreId { get; set; }
    public long UserId { get; set; }
    public string Label { get; set; } = "";
    /// <summary>Local time.</summary>
    public DateTime CreatedAt { get; set; }
    /// <summary>The cart's lines, discount and customer, as JSON.</summary>
    public string Payload { get; set; } = "";
}
