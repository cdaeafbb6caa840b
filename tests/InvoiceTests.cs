/*
 * Tests the till's sales path: the cart's merging and VAT arithmetic, issuing an invoice into the
 * open shift, uploading it to the stub platform, searching recent invoices and building the local
 * receipt. Most tests start a stub platform and a fresh database. Before issuing the fixed sale
 * that Sale builds, they sign in, sync and open a shift, either through ReadyToSellAsync or step
 * by step. Issuing needs the signed-in session and an open shift, so sign-in and shift opening
 * must come first. The expected numbers follow from that one sale: 34 subtotal, 4 off, 2.76 VAT
 * and 30 to pay.
 */
using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Api;
using TellaVia.Core.Auth;
using TellaVia.Core.Printing;
using TellaVia.Core.Sales;
using TellaVia.Core.Zatca;

namespace TellaVia.Tests;

public sealed class InvoiceTests
{
    /// <summary>Signed in with the branch synced and a shift open, as a cashier starts selling.</summary>
    private static async Task ReadyToSellAsync()
    {
        await PlatformTests.SignInAsync();
        await PlatformTests.SyncAllAsync();
        using var api = new AlvirelApi { Token = Session.Current()!.ApiToken };
        // Every sale in these tests goes into this open shift, which starts with 100.
        await new ShiftService(api).OpenAsync(Session.Current()!, 100);
    }

    /// <summary>Two coffees, a manual service without VAT and 4 off: 34 − 4 = 30 to pay.</summary>
    private static Cart Sale(CustomerHit? customer = null)
    {
        var cart = new Cart { Customer = customer };
        cart.AddProduct(100, "قهوة عربية", "Arabic coffee", 12, taxable: true);
        cart.AddProduct(100, "قهوة عربية", "Arabic coffee", 12, taxable: true);
        // The manual line is not taxable, so only the 24 of coffee carries VAT in the totals
        // asserted below.
        cart.AddManual("خدمة توصيل", 10, 1, taxable: false);
        cart.Discount = 4;
        return cart;
    }

    /// <summary>
    /// Every test issues with this same payment, and the assertions expect 30 of it recorded as
    /// cash on the invoice and in the shift.
    /// </summary>
    private static IssuedDocument Issue(Cart cart) =>
        InvoiceService.Issue(cart, new Payment(50, 0, 0, 20, (int)PaymentMethod.Cash), Session.Current()!);

    [Fact]
    public void The_cart_merges_a_product_splits_a_noted_line_and_takes_the_VAT_of_what_is_left_after_the_discount()
    {
        var cart = Sale();
        // The two identical coffees merge into one line of quantity 2, beside the manual line.
        Assert.Equal(2, cart.Lines.Count);
        Assert.Equal(2, cart.QuantityOf(100));
        // SetNote trims the note, and a coffee added after that goes to a new line rather than
        // into the noted one, giving three lines.
        cart.SetNote(cart.Lines[0].Key, "  no sugar ");
        cart.AddProduct(100, "قهوة عربية", null, 12, taxable: true);
        Assert.Equal((3, "no sugar"), (cart.Lines.Count, cart.Lines[0].Note));
        // A quantity of zero removes the line, which brings the count back to two.
        cart.SetQuantity(cart.Lines[2].Key, 0);
        Assert.Equal(2, cart.Lines.Count);

        // 24 of the 34 is taxable; after 4 off, 30/34 of it remains and 15/115 of that is VAT.
        Assert.Equal(new CartTotals(34, 4, 2.76m, 30), cart.Totals(15));
        // Traced for the totals above: 24 × 30/34 ≈ 21.18 is taxable, and × 15/115 that gives 2.76
        // VAT. Here a discount of 50 exceeds the 34 subtotal, is held at 34, and VAT and total
        // both fall to zero.
        cart.Discount = 50;
        Assert.Equal(new CartTotals(34, 34, 0, 0), cart.Totals(15));
    }

    [Fact]
    public async Task Issuing_saves_the_invoice_in_the_open_shift_with_its_totals_and_tax_QR()
    {
        await using var platform = await Stub.PlatformAsync();
        using var db = TestData.Fresh();
        await PlatformTests.SignInAsync();
        // Issuing before any shift is open throws, so the shift is opened only after this check.
        Assert.Throws<InvalidOperationException>(() => Issue(Sale()));
        using (var api = new AlvirelApi { Token = Session.Current()!.ApiToken })
            await new ShiftService(api).OpenAsync(Session.Current()!, 100);
        await PlatformTests.SyncAllAsync();

        var issued = Issue(Sale(new CustomerHit { Id = 500, Name = "محمد العتيبي", Phone = "0551234567" }));

        // A fresh invoice is queued for upload and pending signature, yet printable at once. Its
        // local number ends in a six-digit counter starting at 1.
        Assert.Equal((30m, "queued", "pending", true), (issued.Total, issued.SyncState, issued.SignatureState, issued.CanPrint));
        Assert.EndsWith("-000001", issued.Number);
        Assert.Equal(issued, IssuedDocument.FromLocal(issued.LocalUuid));
        var invoice = db.Invoices.AsNoTracking().Single();
        Assert.Equal((30m, 2.76m, 4m, 30m, 500L), (invoice.Total, invoice.Tax, invoice.Discount, invoice.Cash, invoice.CustomerId!.Value));
        // The QR payload decodes by ZATCA tag: 1 seller name, 2 VAT number, 3 issue time, 4 total
        // with VAT, 5 VAT. The time must be the stored IssuedAt formatted to the second with a
        // literal Z.
        var qr = TaxQr.Decode(invoice.QrPayload!);
        Assert.Equal(["مقهى الريحان", "310122393500003", "30.00", "2.76"], new[] { qr[1], qr[2], qr[4], qr[5] });
        Assert.Equal(invoice.IssuedAt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), qr[3]);

        var detail = InvoiceService.DetailOf(issued.LocalUuid)!;
        Assert.Equal((34m, 4m, 2.76m, 30m, "unsigned", "سارة القحطاني"), (detail.Subtotal, detail.Discount, detail.Tax, detail.Total,
            detail.Zatca, detail.Cashier));
        // The coffee's two units show as one item of quantity 2 with its picture, while the manual
        // line has no picture and is flagged manual.
        Assert.Equal([("قهوة عربية", "coffee.png", 2m, false), ("خدمة توصيل", null, 1m, true)],
            detail.Items.Select(i => (i.Name, i.Image, i.Quantity, i.IsManual)));
        // Expected cash is the 100 the shift opened with plus the 30 taken in cash: 130.
        var shift = ShiftService.Totals(ShiftService.Current(7)!);
        Assert.Equal((1, 30m, 130m), (shift.InvoiceCount, shift.Cash, shift.Expected));
    }

    [Fact]
    public async Task A_flush_stores_the_platforms_key_and_number_and_a_failed_one_keeps_the_error()
    {
        // The platform is disposed by hand mid-test instead of by await using, so that the second
        // flush finds it stopped.
        var platform = await Stub.PlatformAsync();
        using var db = TestData.Fresh();
        await ReadyToSellAsync();
        var user = Session.Current()!;
        var issued = Issue(Sale());
        using var api = new AlvirelApi { Token = user.ApiToken };

        // After the upload, the platform's key and number replace the local ones. The stub names
        // its first invoice inv-1 and INV-000001, and the signature state turns to server.
        await new InvoiceService(api).FlushOneAsync(issued.LocalUuid, user);

        var synced = IssuedDocument.FromLocal(issued.LocalUuid)!;
        Assert.Equal(("synced", "INV-000001", "server"), (synced.SyncState, synced.Number, synced.SignatureState));
        Assert.Equal("inv-1", db.Invoices.AsNoTracking().Single().ServerUuid);
        // The platform now prints it, as a document, a PDF and an e-mail.
        Assert.True((await api.PrintDocumentAsync(issued.ServerKey, 1, "en", 58)).Ok);
        Assert.True((await api.PrintPdfAsync(issued.ServerKey, 1, "ar", 80)).Ok);
        Assert.True((await api.PrintEmailAsync(issued.ServerKey, 2, "ar", 80, "owner@rayhan.example")).Ok);

        var second = Issue(Sale());
        await platform.DisposeAsync();
        // With the platform stopped this upload fails: the invoice stays local in the failed state
        // with a non-empty error and no server uuid.
        await new InvoiceService(api).FlushOneAsync(second.LocalUuid, user);
        var failed = IssuedDocument.FromLocal(second.LocalUuid)!;
        Assert.Equal("failed", failed.SyncState);
        Assert.False(string.IsNullOrEmpty(failed.Error));
        Assert.Null(db.Invoices.AsNoTracking().Single(i => i.LocalUuid == second.LocalUuid).ServerUuid);
    }

    [Fact]
    public async Task Recent_invoices_are_searched_by_number_or_customer_newest_first_and_paged()
    {
        await using var platform = await Stub.PlatformAsync();
        using var db = TestData.Fresh();
        await ReadyToSellAsync();
        var lina = new CustomerHit { Id = 501, Name = "Lina Farouk", Phone = "0509876543" };
        // Even n gets the customer, so issued 0, 2 and 4 belong to Lina, which gives three matches
        // for the name search below.
        var issued = Enumerable.Range(0, 5).Select(n => Issue(Sale(n % 2 == 0 ? lina : null))).ToList();

        // Results come newest first, two per page: the first page is issued[4] and issued[3], and
        // an offset of 4 leaves only issued[0].
        var (page, total) = InvoiceService.Recent("", 0, 2);
        Assert.Equal(5, total);
        Assert.Equal([issued[4].LocalUuid, issued[3].LocalUuid], page.Select(r => r.Uuid));
        Assert.Equal(issued[0].LocalUuid, InvoiceService.Recent("", 4, 2).Rows.Single().Uuid);
        // The lower-case search still finds Lina's three invoices, and a full invoice number finds
        // just that one invoice.
        Assert.Equal(3, InvoiceService.Recent("lina", 0, 12).Total);
        Assert.Equal(issued[1].LocalUuid, InvoiceService.Recent(issued[1].Number, 0, 12).Rows.Single().Uuid);
        Assert.Equal(DateTimeKind.Utc, page[0].At.Kind);
    }

    [Fact]
    public async Task The_local_receipt_of_a_saved_sale_has_its_lines_rates_totals_and_QR()
    {
        await using var platform = await Stub.PlatformAsync();
        using var db = TestData.Fresh();
        await ReadyToSellAsync();
        var issued = Issue(Sale());
        // The phrase lookup returns its key unchanged, so labels appear as keys such as
        // sales.subtotal.
        Func<string, string> phrase = key => key;

        // Type 1 in English gives product, quantity and total columns, the English product name,
        // and the discount as a negative total row. Its QR is the stored payload, read as phase 1.
        var thermal = LocalReceipt.Build(issued.LocalUuid, 1, "en", 80, 320, phrase)!;
        Assert.Equal([ReceiptColumn.Product, ReceiptColumn.Quantity, ReceiptColumn.Total], thermal.Columns.Select(c => c.Key));
        Assert.Equal(["Arabic coffee", "2", "24.00"], thermal.Lines[0].Cells);
        Assert.Equal(["sales.subtotal", "sales.discount", "sales.tax", "sales.total"], thermal.Totals.Select(t => t.Label));
        Assert.Equal(["34.00", "-4.00", "2.76", "30.00"], thermal.Totals.Select(t => t.Value));
        Assert.Equal((db.Invoices.AsNoTracking().Single().QrPayload, 1), (thermal.QrPayload, TaxQrLayout.Phase(thermal.QrPayload)));
        // The thermal receipt has no title and keeps the 320 content width passed in.
        Assert.Equal(("مقهى الريحان", null, 320d), (thermal.StoreName, thermal.Title, thermal.ContentWidth));

        // Type 2 in Arabic adds a rate column, 15% on the coffee and 0% on the untaxed manual
        // line, and its second cell holds the Arabic name.
        var a4 = LocalReceipt.Build(issued.LocalUuid, 2, "ar", 80, 320, phrase)!;
        var rate = a4.Columns.Select(c => c.Key).ToList().IndexOf(ReceiptColumn.Rate);
        Assert.Equal(["15%", "0%"], a4.Lines.Select(l => l.Cells[rate]));
        Assert.Equal("قهوة عربية", a4.Lines[0].Cells[1]);
        // An unknown uuid gives null rather than throwing.
        Assert.Null(LocalReceipt.Build("unknown", 1, "ar", 80, 320, phrase));
    }
}
