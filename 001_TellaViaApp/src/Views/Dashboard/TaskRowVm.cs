/*
 * Holds one planner task's display values for the dashboard list: text, an optional subtitle, a
 * due string with its own flow direction, and brushes for title, due date and edge.
 */
using System.Windows;
using System.Windows.Media;

namespace TellaVia.App.Views.Dashboard;

/// <summary>One planner task as the dashboard list shows it, colours already chosen.</summary>
public sealed class TaskRowVm
{
    public long Id { get; init; }
    public bool Done { get; init; }
    public string Title { get; init; } = "";
    public Brush TitleInk { get; init; } = Brushes.Black;
    /// <summary>
    /// Null leaves the title without a strike-through.
    /// </summary>
    public TextDecorationCollection? Strike { get; init; }
    public bool HasSub { get; init; }
    public string Sub { get; init; } = "";
    public string Due { get; init; } = "";
    public FlowDirection DueFlow { get; init; }
    public Brush DueInk { get; init; } = Brushes.Gray;
    public Brush EdgeInk { get; init; } = Brushes.Gray;
}
