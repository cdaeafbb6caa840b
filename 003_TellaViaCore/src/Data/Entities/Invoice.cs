using System.ComponentModel.DataAnnotations;

namespace TellaVia.Core.Data.Entities;

/// <summary>An invoice issued on this device.</summary>
public sealed class Invoice
{
    [Key] public string LocalUuid { get; set; } = "";
    public long StoreId { get; set; }
    public long BranchId { get; set; }
    /// <summary>The number printed on it.</summary>
    public string Number { get; set; } = "";
    /// <summary>1 a sale, 2 a quote, 16 a draft.</summary>
    public int Kind { get; set; } = 1;
    /// <summary>The shift (<see cref="CashierBox.LocalId"/>) it was issued in.</summary>
    public long? BoxLocalId { get; set; }
    /// <summary>What the customer pays, VAT included.</summary>
    public decimal Total { get; set; }
    public decimal Tax { get; set; }
    /// <summary>The total's split by tender; cash is net of change.</summary>
    public decimal Cash { get; set; }
    public decimal Network { get; set; }
    public decimal Bank { get; set; }
    /// <summary>See <see cref="Sales.PaymentMethod"/>.</summary>
    public int PaymentMethod { get; set; } = 2;
    /// <summary>Taken off the lines' sum, VAT included: the cashier's discount, a coupon's and redeemed points'.</summary>
    public decimal Discount { get; set; }
    /// <summary>The coupon applied to the sale.</summary>
    public string? CouponCode { get; set; }
    /// <summary>The customer's loyalty points redeemed on it.</summary>
    public int LoyaltyPoints { get; set; }
    /// <summary>The platform customer it was sold to.</summary>
    public long? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? CashierName { get; set; }
    /// <summary>The base64 TLV that ZATCA's QR on a simplified invoice carries.</summary>
    public string? QrPayload { get; set; }
    /// <summary>Why the last upload failed.</summary>
    public string? SyncError { get; set; }
    /// <summary>The platform's id once uploaded.</summary>
    public string? ServerUuid { get; set; }
    /// <summary>"synced", "syncing", "failed", anything else is queued.</summary>
    public string Status { get; set; } = "queued";
    public int? OrderNumber { get; set; }
    /// <summary>"takeaway", "dine_in" or null.</summary>
    public string? OrderType { get; set; }
    /// <summary>UTC.</summary>
    public DateTime IssuedAt { get; set; }
    /// <summary>The XML that a ZATCA binding signed; null for an invoice no binding signed.</summary>
    public string? SignedXml { get; set; }
    /// <summary>Base64 SHA-256 of the signed invoice, ZATCA's invoiceHash.</summary>
    public string? InvoiceHash { get; set; }
    /// <summary>The cbc:UUID of the signed XML.</summary>
    public string? ZatcaUuid { get; set; }
    /// <summary>The <see cref="DeviceEgs"/> that signed it.</summary>
    public long? EgsId { get; set; }
    /// <summary>"pending" until ZATCA takes it, then "reported" or "failed"; null while unsigned.</summary>
    public string? ZatcaStatus { get; set; }
    public int ZatcaAttempts { get; set; }
    /// <summary>UTC; a deferred invoice is not sent again before it.</summary>
    public DateTime? ZatcaNextAttemptAt { get; set; }
    /// <summary>ZATCA's errors or warnings, or why the gateway could not be reached.</summary>
    public string? ZatcaError { get; set; }
}
