namespace TellaVia.Core.Data.Entities;

/// <summary>A customer of the store, as the platform last sent it.</summary>
public sealed class Customer
{
    public long Id { get; set; }
    public long StoreId { get; set; }
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    /// <summary>What the customer owes the store (positive) or holds with it (negative).</summary>
    public decimal Balance { get; set; }
    public int Points { get; set; }
}
