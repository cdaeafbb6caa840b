/*
 * Holds display-ready values for one row of the shift reports grid: every figure is preformatted
 * text, each chip carries its own background and ink brushes, and all values are fixed at
 * construction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TellaVia.App.Views.Cashier;

/// <summary>One row of the reports grid. INIT-ONLY — never setter-backed.</summary>
public sealed class ShiftRowVm
{
    public long LocalId { get; init; }
    public string Number { get; init; } = "";
    public string Period { get; init; } = "";
    public string Owner { get; init; } = "";
    public string ReportName { get; init; } = "";
    public string OpeningBalance { get; init; } = "";
    public string Cash { get; init; } = "";
    public string Network { get; init; } = "";
    public string Sales { get; init; } = "";
    public string Variance { get; init; } = "";
    /// <summary>
    /// Defaults to black, so a row built without this property shows its variance in black ink.
    /// </summary>
    public Brush VarianceInk { get; init; } = Brushes.Black;
    // State chip.
    public string State { get; init; } = "";
    /// <summary>
    /// A transparent default leaves the chip without a background unless one is supplied.
    /// </summary>
    public Brush StateBg { get; init; } = Brushes.Transparent;
    public Brush StateInk { get; init; } = Brushes.Black;
    // Sync chip.
    public string Sync { get; init; } = "";
    public Brush SyncBg { get; init; } = Brushes.Transparent;
    public Brush SyncInk { get; init; } = Brushes.Black;
}
