/*
 * Builds the receipt model of a sale saved in the local database. It reads the invoice, its lines,
 * their products' numbers, the store, the branch and the print template. From these it fills the
 * header rows, a line table whose columns depend on the template type, the totals, the QR payload,
 * the barcode and the notes. Every label comes through the phrase function, and amounts go through
 * Money. Each call opens and disposes its own context and reads without tracking, so nothing is
 * saved.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Data;
using TellaVia.Core.Sales;

namespace TellaVia.Core.Printing;

/// <summary>The receipt of a sale saved on this device, built without the platform.</summary>
public static class LocalReceipt
{
    /// <summary>
    /// The model of the saved invoice in a template, language and paper width, or null when no
    /// such invoice is saved. Labels come from <paramref name="phrase"/>, the App's phrases.
    /// </summary>
    /// <param name="contentWidth">The printable width in device-independent units.</param>
    public static ReceiptModel? Build(string localUuid, int type, string language, int widthMm, double contentWidth,
        Func<string, string> phrase)
    {
        // The context is disposed when Build returns, and every query is AsNoTracking because the
        // model only reads.
        using var db = PosDatabase.Open();
        var invoice = db.Invoices.AsNoTracking().FirstOrDefault(i => i.LocalUuid == localUuid);
        // An unknown LocalUuid returns null before any other query runs.
        if (invoice is null) return null;
        // Lines are ordered by Id, so row numbers come out the same on every print of the sale.
        var items = db.InvoiceItems.AsNoTracking().Where(i => i.InvoiceUuid == localUuid).OrderBy(i => i.Id).ToList();
        // A line with no product has no entry here, and neither does a product that is no longer
        // saved, so the Sku cell of such a line prints empty.
        var productIds = items.Select(i => i.ProductId).OfType<long>().ToList();
        var numbers = db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id)).ToDictionary(p => p.Id, p => p.Number);
        // Store and branch may be null, and every use of them below goes through a null check.
        var store = db.Stores.AsNoTracking().FirstOrDefault(s => s.StoreId == invoice.StoreId);
        var branch = db.Branches.AsNoTracking().FirstOrDefault(b => b.StoreId == invoice.StoreId && b.BranchId == invoice.BranchId);
        // Template 5 reads template 2's settings when it has none of its own.
        var template = db.TemplateInvoices.AsNoTracking().FirstOrDefault(t => t.StoreId == invoice.StoreId && t.Type == type)
            ?? (type == 5 ? db.TemplateInvoices.AsNoTracking().FirstOrDefault(t => t.StoreId == invoice.StoreId && t.Type == 2) : null);
        // With no template row, Contents is null. The store's logo, signature and stamp sizes are
        // passed alongside it, and the last argument is true only for template 5.
        var settings = ReceiptSettings.From(template?.Contents, null, 0, true, widthMm,
            store?.LogoSize, store?.SignatureSize, store?.StampSize, type == 5);
        // Taxable decides three things: the payment row, the tax total and the QR payload. A kind
        // that is not taxable prints without all three.
        var taxable = InvoiceKind.IsTaxable(invoice.Kind);

        // Template 1 gets three columns for the thermal roll, and 5 adds an Sku column. Any other
        // type, 2 and 4 included, gets the A4 set without Sku. The same specs produce the header
        // labels and each line's cells, which keeps the two in the same order.
        ReceiptColumnSpec[] columns = type switch
        {
            1 => [new(ReceiptColumn.Product, 0, false), new(ReceiptColumn.Quantity, 16, false), new(ReceiptColumn.Total, 26, true)],
            5 => [new(ReceiptColumn.RowNumber, 5, false), new(ReceiptColumn.Sku, 12, false), new(ReceiptColumn.Product, 0, false),
                new(ReceiptColumn.Quantity, 8, false), new(ReceiptColumn.Price, 11, false), new(ReceiptColumn.Net, 11, false),
                new(ReceiptColumn.Rate, 7, false), new(ReceiptColumn.Tax, 10, false), new(ReceiptColumn.Total, 12, true)],
            _ => [new(ReceiptColumn.RowNumber, 5, false), new(ReceiptColumn.Product, 0, false), new(ReceiptColumn.Quantity, 9, false),
                new(ReceiptColumn.Price, 12, false), new(ReceiptColumn.Net, 12, false), new(ReceiptColumn.Rate, 8, false),
                new(ReceiptColumn.Tax, 11, false), new(ReceiptColumn.Total, 13, true)],
        };
        // The index n is zero-based, so the first row prints 1. Net is the total less its tax: a
        // total of 115 with tax of 15 gives 100.00. An English receipt uses Name when NameEn is
        // blank.
        string Cell(ReceiptColumn column, Data.Entities.InvoiceItem item, int n) => column switch
        {
            ReceiptColumn.RowNumber => (n + 1).ToString(CultureInfo.InvariantCulture),
            ReceiptColumn.Sku => item.ProductId is { } id ? numbers.GetValueOrDefault(id) ?? "" : "",
            ReceiptColumn.Product => language == "en" && !string.IsNullOrWhiteSpace(item.NameEn) ? item.NameEn : item.Name,
            ReceiptColumn.Quantity => item.Quantity.ToString("0.###", CultureInfo.InvariantCulture),
            ReceiptColumn.Price => Money(item.UnitPrice),
            ReceiptColumn.Net => Money(item.Total - item.Tax),
            ReceiptColumn.Rate => Rate(item),
            ReceiptColumn.Tax => Money(item.Tax),
            _ => Money(item.Total),
        };

        // Only a non-blank branch name and VAT number are added, so a store with neither prints no
        // meta lines.
        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(branch?.Name)) meta.Add(branch.Name);
        if (!string.IsNullOrWhiteSpace(store?.VatNumber)) meta.Add(phrase("receipt.vat_number") + " " + store.VatNumber);
        // The date is converted to local time and formatted with the invariant culture, so it
        // reads the same in either language.
        var rows = new List<ReceiptRow>
        {
            new() { Label = phrase("receipt.invoice_no"), Value = invoice.Number, Ltr = true },
            new() { Label = phrase("receipt.date"), Ltr = true,
                Value = invoice.IssuedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) },
        };
        // A blank cashier name adds no row.
        if (!string.IsNullOrWhiteSpace(invoice.CashierName)) rows.Add(new() { Label = phrase("sales.cashier"), Value = invoice.CashierName });
        // MethodKey prints any method value it does not name as cash.
        if (taxable) rows.Add(new() { Label = phrase("receipt.payment"), Value = phrase(MethodKey(invoice.PaymentMethod)) });
        // The customer rows stay empty when the sale has no name or phone.
        var customer = new List<ReceiptRow>();
        if (!string.IsNullOrWhiteSpace(invoice.CustomerName)) customer.Add(new() { Label = phrase("sales.customer"), Value = invoice.CustomerName });
        if (!string.IsNullOrWhiteSpace(invoice.CustomerPhone))
            customer.Add(new() { Label = phrase("receipt.phone"), Value = invoice.CustomerPhone, Ltr = true });
        // The subtotal sums the line totals, and those totals already include their tax.
        var totals = new List<ReceiptTotal> { new() { Label = phrase("sales.subtotal"), Value = Money(items.Sum(i => i.Total)) } };
        // The discount prints negated: a discount of 5 shows as -5.00. A zero discount adds no
        // row.
        if (invoice.Discount != 0) totals.Add(new() { Label = phrase("sales.discount"), Value = Money(-invoice.Discount) });
        // Tax and total come from the invoice itself and are not recomputed from the lines.
        if (taxable) totals.Add(new() { Label = phrase("sales.tax"), Value = Money(invoice.Tax) });
        totals.Add(new() { Label = phrase("sales.total"), Value = Money(invoice.Total) });

        // A title appears only for a quote or a draft. No barcode prints when the template turns
        // it off or when Code128 returns null for the number. The HTML notes and footer become
        // plain text, or null when nothing is left.
        return new ReceiptModel
        {
            Language = language,
            StoreName = store?.Name ?? "",
            MetaLines = meta,
            Title = invoice.Kind switch { InvoiceKind.Quote => phrase("sales.type_quote"), InvoiceKind.Draft => phrase("sales.type_draft"), _ => null },
            LogoWidth = settings.LogoWidth,
            LogoHeight = settings.LogoHeight,
            SignatureHeight = settings.SignatureHeight,
            StampHeight = settings.StampHeight,
            InvoiceRows = rows,
            CustomerRows = customer,
            Columns = columns,
            ColumnLabels = columns.Select(c => phrase("receipt.col_" + c.Key.ToString().ToLowerInvariant())).ToArray(),
            Lines = items.Select((item, n) => new ReceiptLine
            {
                Cells = columns.Select(c => Cell(c.Key, item, n)).ToArray(),
                SubText = item.Note ?? "",
            }).ToArray(),
            Totals = totals,
            QrPayload = taxable ? invoice.QrPayload : null,
            Barcode = settings.On("barcode") ? Code128.Modules(invoice.Number) : null,
            BarcodeCaption = invoice.Number,
            Notes = settings.Text("notes") is { } notes ? HtmlText.Plain(notes) : null,
            Footer = settings.Text("footer") is { } footer ? HtmlText.Plain(footer) : null,
            ContentWidth = contentWidth,
        };
    }

    /// <summary>The phrase key that names a payment method.</summary>
    private static string MethodKey(int method) => method switch
    {
        (int)PaymentMethod.Card => "sales.pay_network",
        (int)PaymentMethod.Mixed => "sales.pay_split",
        (int)PaymentMethod.Transfer => "sales.transfer",
        (int)PaymentMethod.Online => "print.online_payment",
        _ => "sales.pay_cash",
    };

    /// <summary>
    /// N2 with the invariant culture rounds to two places and groups thousands with commas: 1234.5
    /// prints as 1,234.50.
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>The line's VAT rate, read back from its amounts: 15% on a standard line, 0% on an exempt one.</summary>
    private static string Rate(Data.Entities.InvoiceItem item) =>
        (item.Total - item.Tax == 0 ? 0 : Math.Round(item.Tax / (item.Total - item.Tax) * 100)).ToString("0", CultureInfo.InvariantCulture) + "%";
}
