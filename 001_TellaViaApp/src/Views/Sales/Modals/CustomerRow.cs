namespace TellaVia.App.Views.Sales.Modals;

/// <summary>One customer in the picker's results, balance and points already formatted.</summary>
public sealed class CustomerRow
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string Phone { get; init; } = "";
    public bool HasBalance { get; init; }
    public string BalanceText { get; init; } = "";
    public bool HasPoints { get; init; }
    public string PointsText { get; init; } = "";
}
