using System.Globalization;
using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Api;
using TellaVia.Core.Auth;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Sync;
using TellaVia.Core.Zatca;

namespace TellaVia.Core.Sales;

/// <summary>How a sale is paid, as the payment step decided it.</summary>
/// <param name="Cash">The cash handed over; <paramref name="Change"/> of it goes back.</param>
/// <param name="Method">See <see cref="PaymentMethod"/>.</param>
/// <param name="InvoiceType">See <see cref="InvoiceKind"/>.</param>
public sealed record Payment(decimal Cash, decimal Network, decimal Transfer, decimal Change, int Method,
    int InvoiceType = InvoiceKind.Sale);

/// <summary>
/// Issuing the cart as an invoice on this device, uploading it to the platform, and reading
/// invoices back for the recent list and the invoice detail.
/// </summary>
public sealed class InvoiceService(AlvirelApi api)
{
    /// <summary>A row of the recent invoices; At is UTC.</summary>
    public sealed record RecentRow(string? Status, int InvoiceType, string Uuid, DateTime At, string Number, string? Customer,
        decimal Total);

    /// <summary>A line of the invoice detail; Image is the product picture's file name.</summary>
    public sealed record DetailItem(string Name, string? Image, decimal Quantity, decimal Total, bool IsManual, string? Note);

    /// <summary>One invoice as the detail view shows it.</summary>
    public sealed class Detail
    {
        public string LocalUuid { get; init; } = "";
        public bool OnServer { get; init; }
        public string Number { get; init; } = "";
        /// <summary>UTC.</summary>
        public DateTime At { get; init; }
        public int Kind { get; init; }
        /// <summary>"synced", "syncing", "failed", or null while queued.</summary>
        public string? Status { get; init; }
        /// <summary>"reported", "pending", "failed" or "unsigned"; null where ZATCA has no say.</summary>
        public string? Zatca { get; init; }
        public string? Customer { get; init; }
        public string? Cashier { get; init; }
        public int Method { get; init; }
        public int? OrderNumber { get; init; }
        public string? OrderType { get; init; }
        public long StoreId { get; init; }
        public IReadOnlyList<DetailItem> Items { get; init; } = [];
        public decimal Subtotal { get; init; }
        public decimal Discount { get; init; }
        public decimal Tax { get; init; }
        public decimal Total { get; init; }
        public decimal Cash { get; init; }
        public decimal Network { get; init; }
        public decimal Bank { get; init; }
    }

    /// <summary>
    /// Saves the cart as an invoice of the cashier's open shift, numbered on this device, with
    /// ZATCA's QR payload for a taxable sale; it is uploaded later.
    /// </summary>
    /// <exception cref="InvalidOperationException">The cart is empty, or the cashier has no open shift.</exception>
    public static IssuedDocument Issue(Cart cart, Payment payment, PosUser user)
    {
        if (cart.Lines.Count == 0) throw new InvalidOperationException("The cart is empty.");
        var box = ShiftService.Current(user.Id) ?? throw new InvalidOperationException("A sale needs an open shift.");
        using var db = PosDatabase.Open();
        var store = db.Stores.AsNoTracking().FirstOrDefault(s => s.StoreId == box.StoreId);
        var rate = store?.VatRate ?? 15;
        var totals = cart.Totals(rate);
        var taxable = InvoiceKind.IsTaxable(payment.InvoiceType);
        var issuedAt = DateTime.UtcNow;
        var invoice = new Invoice
        {
            LocalUuid = Guid.NewGuid().ToString(),
            StoreId = box.StoreId,
            BranchId = box.BranchId,
            BoxLocalId = box.LocalId,
            Number = NextNumber(db),
            Kind = payment.InvoiceType,
            IssuedAt = issuedAt,
            Total = totals.Total,
            Discount = totals.Discount,
            // Quotes and drafts take no money and no VAT.
            Tax = taxable ? totals.Tax : 0,
            Cash = taxable ? payment.Cash - payment.Change : 0,
            Network = taxable ? payment.Network : 0,
            Bank = taxable ? payment.Transfer : 0,
            PaymentMethod = payment.Method,
            CouponCode = cart.Promo.CouponApplied ? cart.Promo.CouponCode : null,
            LoyaltyPoints = cart.Promo.LoyaltyPoints,
            CustomerId = cart.Customer?.Id,
            CustomerName = cart.Customer?.Name,
            CustomerPhone = cart.Customer?.Phone,
            CashierName = user.Name,
            QrPayload = taxable ? TaxQr.Encode(store?.Name ?? "", store?.VatNumber ?? "", issuedAt, totals.Total, totals.Tax) : null,
        };
        db.Invoices.Add(invoice);
        db.InvoiceItems.AddRange(cart.Lines.Select(l => new InvoiceItem
        {
            InvoiceUuid = invoice.LocalUuid, ProductId = l.ProductId, Name = l.Name, NameEn = l.NameEn, Quantity = l.Quantity,
            UnitPrice = l.UnitPrice, Total = l.Total, Tax = taxable ? Cart.LineTax(l, rate) : 0, Note = l.Note,
        }));
        db.SaveChanges();
        ShiftService.RaiseChanged();
        return IssuedDocument.FromLocal(invoice.LocalUuid)!;
    }

    /// <summary>
    /// Uploads a local invoice the platform does not hold yet and keeps the platform's key and
    /// number; a failed upload keeps "failed" and the platform's error.
    /// </summary>
    public async Task FlushOneAsync(string localUuid, PosUser user)
    {
        using var db = PosDatabase.Open();
        var invoice = db.Invoices.FirstOrDefault(i => i.LocalUuid == localUuid);
        if (invoice is null || invoice.Status == "synced") return;
        var items = db.InvoiceItems.AsNoTracking().Where(i => i.InvoiceUuid == localUuid).OrderBy(i => i.Id).ToList();
        invoice.Status = "syncing";
        db.SaveChanges();
        var result = await api.UploadInvoiceAsync(new
        {
            uuid = invoice.LocalUuid, number = invoice.Number, kind = invoice.Kind, branchId = invoice.BranchId,
            issuedAt = DateTime.SpecifyKind(invoice.IssuedAt, DateTimeKind.Utc), cashierId = user.Id, cashier = invoice.CashierName,
            customerId = invoice.CustomerId, customer = invoice.CustomerName, customerPhone = invoice.CustomerPhone,
            total = invoice.Total, tax = invoice.Tax, discount = invoice.Discount, cash = invoice.Cash,
            network = invoice.Network, bank = invoice.Bank, paymentMethod = invoice.PaymentMethod, qr = invoice.QrPayload,
            coupon = invoice.CouponCode, loyaltyPoints = invoice.LoyaltyPoints,
            lines = items.Select(i => new { productId = i.ProductId, name = i.Name, nameEn = i.NameEn, quantity = i.Quantity,
                unitPrice = i.UnitPrice, total = i.Total, tax = i.Tax, note = i.Note }),
        }).ConfigureAwait(false);
        if (result.Data is { } uploaded)
        {
            invoice.ServerUuid = uploaded.Key;
            invoice.Number = uploaded.Number;
            invoice.Status = "synced";
            invoice.SyncError = null;
        }
        else
        {
            invoice.Status = "failed";
            invoice.SyncError = result.BestError;
        }
        db.SaveChanges();
        ShiftService.RaiseChanged();
    }

    /// <summary>The device branch's invoices, newest first, whose number or customer holds the search; and how many match.</summary>
    public static (IReadOnlyList<RecentRow> Rows, int Total) Recent(string search, int skip, int take)
    {
        var (storeId, branchId) = DeviceScope.Resolve();
        using var db = PosDatabase.Open();
        var invoices = db.Invoices.AsNoTracking().Where(i => i.StoreId == storeId && i.BranchId == branchId);
        if (search.Trim().Length > 0)
        {
            var pattern = PosDatabase.ContainsPattern(search);
            invoices = invoices.Where(i => EF.Functions.Like(i.Number, pattern, "\\")
                || (i.CustomerName != null && EF.Functions.Like(i.CustomerName, pattern, "\\")));
        }
        var rows = invoices.OrderByDescending(i => i.IssuedAt).Skip(skip).Take(take).ToList()
            .Select(i => new RecentRow(i.Status, i.Kind, i.LocalUuid, DateTime.SpecifyKind(i.IssuedAt, DateTimeKind.Utc),
                i.Number, i.CustomerName, i.Total))
            .ToList();
        return (rows, invoices.Count());
    }

    /// <summary>A local invoice with its lines, or null.</summary>
    public static Detail? DetailOf(string localUuid)
    {
        using var db = PosDatabase.Open();
        var invoice = db.Invoices.AsNoTracking().FirstOrDefault(i => i.LocalUuid == localUuid);
        if (invoice is null) return null;
        var items = db.InvoiceItems.AsNoTracking().Where(i => i.InvoiceUuid == localUuid).OrderBy(i => i.Id).ToList();
        var productIds = items.Select(i => i.ProductId).OfType<long>().ToList();
        var images = db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id)).ToDictionary(p => p.Id, p => p.Image);
        return new Detail
        {
            LocalUuid = invoice.LocalUuid,
            OnServer = invoice.Status == "synced",
            Number = invoice.Number,
            At = DateTime.SpecifyKind(invoice.IssuedAt, DateTimeKind.Utc),
            Kind = invoice.Kind,
            Status = invoice.Status == "queued" ? null : invoice.Status,
            Zatca = invoice.ZatcaStatus ?? (InvoiceKind.IsTaxable(invoice.Kind) ? "unsigned" : null),
            Customer = invoice.CustomerName,
            Cashier = invoice.CashierName,
            Method = invoice.PaymentMethod,
            OrderNumber = invoice.OrderNumber,
            OrderType = invoice.OrderType,
            StoreId = invoice.StoreId,
            Items = items.Select(i => new DetailItem(i.Name, i.ProductId is { } id ? images.GetValueOrDefault(id) : null,
                i.Quantity, i.Total, i.ProductId is null, i.Note)).ToList(),
            Subtotal = items.Sum(i => i.Total),
            Discount = invoice.Discount,
            Tax = invoice.Tax,
            Total = invoice.Total,
            Cash = invoice.Cash,
            Network = invoice.Network,
            Bank = invoice.Bank,
        };
    }

    /// <summary>The next number of this device: its id's first four characters and a running count.</summary>
    private static string NextNumber(PosDbContext db)
    {
        var next = int.TryParse(db.Setting("invoice.sequence"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var last)
            ? last + 1 : 1;
        db.SetSetting("invoice.sequence", next.ToString(CultureInfo.InvariantCulture));
        return PairingService.Fingerprint()[..4] + "-" + next.ToString("000000", CultureInfo.InvariantCulture);
    }
}
