namespace TellaVia.Core.Data.Entities;

/// <summary>A printer this till prints on.</summary>
public sealed class Printer
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>The OS queue name; null means <see cref="Name"/>.</summary>
    public string? SystemName { get; set; }
    /// <summary>"58", "80" or "A4".</summary>
    public string Paper { get; set; } = "";
    /// <summary>"system" for a spooler queue.</summary>
    public string Transport { get; set; } = "";
    public bool IsActive { get; set; }
    /// <summary>What it prints for on this till, comma separated: "receipt", "barcode", ….</summary>
    public string? Roles { get; set; }
}
