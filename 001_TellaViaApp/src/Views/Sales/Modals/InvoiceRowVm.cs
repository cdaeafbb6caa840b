using System.Windows.Media;

namespace TellaVia.App.Views.Sales.Modals;

/// <summary>One invoice in the recent list, formatted; At (UTC) orders the list.</summary>
public sealed class InvoiceRowVm
{
    public string Uuid { get; init; } = "";
    public DateTime At { get; init; }
    public string Number { get; init; } = "";
    public string Time { get; init; } = "";
    public string Customer { get; init; } = "";
    public string Total { get; init; } = "";
    public string StatusText { get; init; } = "";
    public Brush StatusBg { get; init; } = Brushes.Transparent;
    public Brush StatusInk { get; init; } = Brushes.Gray;
}
