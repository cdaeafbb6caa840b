namespace TellaVia.Core.Data.Entities;

/// <summary>A money movement recorded in a shift.</summary>
public sealed class PosExpense
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public decimal Amount { get; set; }
    /// <summary>Local time, as the shift report shows it.</summary>
    public DateTime? CreatedAt { get; set; }
}
