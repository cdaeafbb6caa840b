using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Data;

namespace TellaVia.Core.Sales;

/// <summary>How an invoice was paid; the numbers are the platform's.</summary>
public enum PaymentMethod
{
    Card = 1,
    Cash = 2,
    Mixed = 3,
    Online = 5,
    Transfer = 7,
}

/// <summary>An invoice as the platform lists it: its header, without lines.</summary>
public sealed class PrintInvoiceHeader
{
    /// <summary>The platform's id; 0 for a header built on this device.</summary>
    public long Id { get; init; }
    public string Uuid { get; init; } = "";
    public string Number { get; init; } = "";
    public decimal Amount { get; init; }
    public string? Customer { get; init; }
    public DateTimeOffset? CreatedAt { get; init; }
    /// <summary>The invoice's kind (see <see cref="InvoiceKind"/>).</summary>
    public int Status { get; init; }
}

/// <summary>
/// An issued invoice as the result and print screens see it: a sale saved on this device
/// (<see cref="FromLocal"/>) or one only the platform holds (<see cref="FromServer"/>).
/// </summary>
public sealed record IssuedDocument
{
    public int Kind { get; init; } = InvoiceKind.Sale;
    /// <summary>The key the platform and the print cache know the invoice by; it never changes.</summary>
    public string ServerKey { get; init; } = "";
    /// <summary>"synced" once the platform holds it.</summary>
    public string SyncState { get; init; } = "";
    /// <summary>"" for an invoice only the platform holds.</summary>
    public string LocalUuid { get; init; } = "";
    public bool AmountKnown { get; init; }
    /// <summary>Only the platform's document may be printed: there is no sale here to build one from.</summary>
    public bool RequiresServerDocument { get; init; }
    public string Number { get; init; } = "";
    public bool Successful { get; init; }
    public bool CanPrint { get; init; }
    public decimal Total { get; init; }
    public int PaymentMethod { get; init; } = (int)Sales.PaymentMethod.Cash;
    /// <summary>"signed", "server", "not_required", or anything else while the signature is pending.</summary>
    public string SignatureState { get; init; } = "";
    public string? Error { get; init; }

    /// <summary>The sale saved on this device, or null when no such invoice is saved.</summary>
    public static IssuedDocument? FromLocal(string localUuid)
    {
        using var db = PosDatabase.Open();
        var invoice = db.Invoices.AsNoTracking().FirstOrDefault(i => i.LocalUuid == localUuid);
        if (invoice is null) return null;
        return new IssuedDocument
        {
            Kind = invoice.Kind,
            ServerKey = invoice.LocalUuid,
            SyncState = invoice.Status,
            LocalUuid = invoice.LocalUuid,
            AmountKnown = true,
            Number = invoice.Number,
            Successful = true,
            CanPrint = true,
            Total = invoice.Total,
            PaymentMethod = invoice.PaymentMethod,
            SignatureState = !InvoiceKind.IsTaxable(invoice.Kind) ? "not_required"
                : invoice.ZatcaStatus is not null ? "signed"
                : invoice.Status == "synced" ? "server" : "pending",
            Error = invoice.SyncError,
        };
    }

    /// <summary>An invoice only the platform holds, from its header.</summary>
    public static IssuedDocument FromServer(PrintInvoiceHeader header) => new()
    {
        Kind = header.Status,
        ServerKey = header.Uuid.Length > 0 ? header.Uuid : header.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
        SyncState = "synced",
        AmountKnown = header.Amount != 0,
        RequiresServerDocument = true,
        Number = header.Number,
        Successful = true,
        CanPrint = true,
        Total = header.Amount,
        SignatureState = InvoiceKind.IsTaxable(header.Status) ? "server" : "not_required",
    };

    /// <summary>Whether a platform header shows a sale the platform recorded, not a quote or a draft.</summary>
    public static bool IsConfirmedPaidSale(PrintInvoiceHeader header) => header.Id > 0 && InvoiceKind.IsTaxable(header.Status);
}
