namespace TellaVia.Core.Data.Entities;

/// <summary>A to-do on the dashboard planner.</summary>
public sealed class PosTask
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    /// <summary>"yyyy-MM-dd", so ordinal comparison orders dates.</summary>
    public string DueDate { get; set; } = "";
    public bool IsDone { get; set; }
    public string? CustomerName { get; set; }
    public string? Notes { get; set; }
}
