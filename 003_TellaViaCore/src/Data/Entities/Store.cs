using System.ComponentModel.DataAnnotations;

namespace TellaVia.Core.Data.Entities;

/// <summary>The store this device sells for, as the platform last sent it.</summary>
public sealed class Store
{
    [Key] public long StoreId { get; set; }
    public string? Name { get; set; }
    public string? CurrencyCode { get; set; }
    /// <summary>The seller's VAT registration number, printed on invoices and in their QR.</summary>
    public string? VatNumber { get; set; }
    /// <summary>The VAT rate in percent; prices include it.</summary>
    public decimal VatRate { get; set; } = 15;
    /// <summary>"small", "medium" or "large"; null prints as medium.</summary>
    public string? LogoSize { get; set; }
    public string? SignatureSize { get; set; }
    public string? StampSize { get; set; }
    /// <summary>The store's default barcode label, as the platform's JSON.</summary>
    public string? BarcodeSettings { get; set; }
}
