namespace TellaVia.Core.Data.Entities;

/// <summary>A money movement recorded in a shift: an expense or a deposit.</summary>
public sealed class PosExpense
{
    public long Id { get; set; }
    /// <summary>The shift (<see cref="CashierBox.LocalId"/>) it belongs to.</summary>
    public long BoxLocalId { get; set; }
    /// <summary>"expense" takes cash out of the drawer, "deposit" puts it in.</summary>
    public string Kind { get; set; } = "expense";
    /// <summary>Who recorded it.</summary>
    public long? UserId { get; set; }
    public string Title { get; set; } = "";
    public decimal Amount { get; set; }
    /// <summary>Local time, as the shift report shows it.</summary>
    public DateTime? CreatedAt { get; set; }
}
