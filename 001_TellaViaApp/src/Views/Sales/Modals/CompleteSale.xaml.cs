/*
 * Holds one cart line as init-only values, with quantities and totals already formatted as text
 * for binding.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TellaVia.App.Localization;
using TellaVia.Core.Sales;

namespace TellaVia.App.Views.Sales.Modals;

/// <summary>A row for one cart line in the read-only detail view.</summary>
public sealed class DetailItemVm
{
    public bool IsManual { get; init; }
    /// <summary>
    /// Nullable, so a row may have no photo.
    /// </summary>
    public ImageSource? Photo { get; init; }
    /// <summary>
    /// Text members default to an empty string, so unset values bind as blank rather than null.
    /// </summary>
    public string Name { get; init; } = "";
    public string Qty { get; init; } = "";
    public string Unit { get; init; } = "";
    public string Total { get; init; } = "";
    public string Note { get; init; } = "";
    public string Initial { get; init; } = "";
}
