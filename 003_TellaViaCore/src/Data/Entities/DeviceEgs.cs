namespace TellaVia.Core.Data.Entities;

/// <summary>
/// An e-invoicing generation solution unit of a branch, bound to ZATCA; the reporter sends the
/// invoices it signed.
/// </summary>
public sealed class DeviceEgs
{
    public long Id { get; set; }
    public long BranchId { get; set; }
    /// <summary>The ZATCA environment the unit was onboarded in.</summary>
    public string Environment { get; set; } = "";
    /// <summary>"active" once onboarded.</summary>
    public string Status { get; set; } = "";
    public bool SigningEnabled { get; set; }
    public string? ProductionCsid { get; set; }
    public string? ProductionSecret { get; set; }
}
