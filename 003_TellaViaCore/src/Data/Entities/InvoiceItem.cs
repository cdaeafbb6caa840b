namespace TellaVia.Core.Data.Entities;

/// <summary>A line of an invoice issued on this device.</summary>
public sealed class InvoiceItem
{
    public long Id { get; set; }
    public string InvoiceUuid { get; set; } = "";
    /// <summary>Null for a manual item.</summary>
    public long? ProductId { get; set; }
}
