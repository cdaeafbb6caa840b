namespace TellaVia.App.Views.Cashier;

/// <summary>An entry of the history's cashier filter; a null id is "all cashiers".</summary>
public sealed record CashierChoice(long? Id, string Name);
