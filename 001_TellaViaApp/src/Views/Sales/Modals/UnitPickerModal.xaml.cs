/*
 * Describes one selectable unit in the unit picker, with display texts and visibility flags for
 * binding.
 */
using System.Globalization;
using System.Windows;

namespace TellaVia.App.Views.Sales.Modals;

public sealed class UnitOption
{
    public long Id { get; init; }
    public string Name { get; init; } = "";

    /// <summary>
    /// Built from Id, so an Id of 42 gives "UnitOption42".
    /// </summary>
    public string AutomationId => "UnitOption" + Id.ToString(CultureInfo.InvariantCulture);
    public string PriceText { get; init; } = "";
    public string StockText { get; init; } = "";
    public bool Selected { get; init; }
    public bool Depleted { get; init; }
    /// <summary>
    /// Shown only while Depleted is true.
    /// </summary>
    public Visibility DepletedMark => Depleted ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SubsMark { get; init; } = Visibility.Collapsed;
}
