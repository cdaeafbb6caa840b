/*
 * Two small records bound by settings screens. InfoItem is a labelled read-only value with its own
 * brush. KitchenCategoryOption is a category that can be offered as unavailable and toggled
 * through Selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TellaVia.App.Controls;
using TellaVia.App.Localization;

namespace TellaVia.App.Views.Settings;

/// <summary>A read-only glance at a record's figures.</summary>
public sealed class InfoItem
{
    public string Label { get; init; } = "";
    public string Value { get; init; } = "";
    public Brush Ink { get; init; } = Brushes.Black;
    public bool IsProse { get; init; }
    /// <summary>
    /// Only prose items follow the language's flow direction; all other values render
    /// left-to-right.
    /// </summary>
    public FlowDirection Flow => IsProse ? L.Instance.Flow : FlowDirection.LeftToRight;
}

/// <summary>A kitchen-printer category option.</summary>
public sealed class KitchenCategoryOption
{
    public long Id { get; init; }
    public string Label { get; init; } = "";
    public bool Available { get; init; } = true;
    /// <summary>
    /// Selected is the only settable property, so a binding can toggle it.
    /// </summary>
    public bool Selected { get; set; }
}
