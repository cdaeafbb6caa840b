namespace TellaVia.Core.Data.Entities;

/// <summary>A to-do on the dashboard planner.</summary>
public sealed class PosTask
{
    public long Id { get; set; }
    /// <summary>Whose planner it is on.</summary>
    public long UserId { get; set; }
    public string Title { get; set; } = "";
    /// <summary>"yyyy-MM-dd", so ordinal comparison orders dates.</summary>
    public string DueDate { get; set; } = "";
    public bool IsDone { get; set; }
    /// <summary>The local day it was ticked, "yyyy-MM-dd".</summary>
    public string? DoneOn { get; set; }
    /// <summary>The platform customer it is linked to.</summary>
    public long? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? Notes { get; set; }
}
