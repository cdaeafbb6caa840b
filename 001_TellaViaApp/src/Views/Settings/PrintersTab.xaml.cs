/*
 * Declares the row shapes shown on the printers settings tab: configured printers with status
 * colours, printers the operating system reports, and kitchen sections. All properties are
 * init-only, so a row is set once when built and then only read.
 */
using System.Printing;
using System.Windows.Controls;
using System.Windows.Media;
using TellaVia.App.Localization;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Printing;

namespace TellaVia.App.Views.Settings;

public sealed class PrinterRow
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string Transport { get; init; } = "";
    public string Address { get; init; } = "";
    public string Paper { get; init; } = "";
    public string Roles { get; init; } = "";
    public bool HasRole { get; init; }
    public string Status { get; init; } = "";
    /// <summary>
    /// Unset status colours fall back to a transparent background and gray ink.
    /// </summary>
    public Brush StatusBg { get; init; } = Brushes.Transparent;
    public Brush StatusInk { get; init; } = Brushes.Gray;
}

public sealed class SystemPrinterRow
{
    public string Name { get; init; } = "";
    public string Detail { get; init; } = "";
    public bool IsDefault { get; init; }
    public bool IsVirtual { get; init; }
}

/// <summary>A kitchen grouping of product categories served by one printer.</summary>
public sealed class KitchenSectionRow
{
    /// <summary>
    /// The same section's printer and categories are held as display text here, not as ids.
    /// </summary>
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string Printer { get; init; } = "";
    public string Categories { get; init; } = "";
}
