/*
 * Checks the printing pieces: schema validation of print documents, the resolver that chooses
 * between platform, cache and local build, Code 128 encoding, HTML note flattening, receipt and
 * label settings, kitchen ticket routing, the print repository and the job queue. Envelope tags
 * each document with its source and an invoice number, so the resolver's choice can be read back
 * from Source. Only the kitchen and repository tests touch the database, each after
 * TestData.Fresh.
 */
using System.Text.Json;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Printing;
using TellaVia.Core.Sales;

namespace TellaVia.Tests;

public sealed class PrintingTests
{
    /// <summary>
    /// Parses inline JSON so each case can be written as a raw string literal.
    /// </summary>
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Number defaults to A-1, the number the resolver is asked for in most cases below.
    /// </summary>
    private static InvoicePrintEnvelope Envelope(string source, string number = "A-1") =>
        new() { Source = source, Invoice = new PrintInvoiceHeader { Number = number } };

    [Fact]
    public void Documents_are_validated_against_the_schema()
    {
        // This document passes: version 1, thermal paper with width_mm, and both columns and lines
        // present.
        PrintDocuments.Validate(Json("""{"v":1,"paper":"thermal","dir":"rtl","width_mm":80,"columns":[],"lines":[{"qty":2}]}"""));

        // Each bad case breaks one rule: version 2, an unknown paper, missing columns, width
        // instead of width_mm on thermal paper, and an array as the root.
        foreach (var bad in new[]
        {
            """{"v":2,"paper":"a4","dir":"ltr","columns":[],"lines":[]}""",
            """{"v":1,"paper":"letter","dir":"ltr","columns":[],"lines":[]}""",
            """{"v":1,"paper":"a4","dir":"ltr","lines":[]}""",
            """{"v":1,"paper":"thermal","dir":"ltr","width":80,"columns":[],"lines":[]}""",
            "[]",
        })
            Assert.Throws<InvalidDataException>(() => PrintDocuments.Validate(Json(bad)));
    }

    [Fact]
    public async Task The_resolver_prefers_the_platform_then_the_cache_then_a_local_build_and_fails_with_the_latest_error()
    {
        // The resolver's arguments in order are the platform fetch, a cached envelope, a local
        // builder, an error-text supplier, the invoice number asked for and a key string.
        Func<InvoicePrintEnvelope> local = () => Envelope("local");
        // A document returned by the platform wins, even though a cache and a local build are both
        // available.
        Assert.Equal("platform", (await PrintDocumentResolver.ResolveAsync(() => Task.FromResult<InvoicePrintEnvelope?>(Envelope("platform")),
            Envelope("cache"), local, () => "", "A-1", "key")).Source);

        // When the fetch throws HttpRequestException, the resolver falls back to the cache and
        // sets UsingCachedSettings on the result.
        var cached = await PrintDocumentResolver.ResolveAsync(() => throw new HttpRequestException("offline"),
            Envelope("cache"), local, () => "", "A-1", "key");
        Assert.Equal(("cache", true), (cached.Source, cached.UsingCachedSettings));

        // A cached document of another invoice is not this one's.
        Assert.Equal("local", (await PrintDocumentResolver.ResolveAsync(() => Task.FromResult<InvoicePrintEnvelope?>(null),
            Envelope("cache", "A-9"), local, () => "", "A-1", null)).Source);

        // The error supplier is read after the fetch has run, so the text set inside the fetch is
        // the one thrown. With no cache and no local builder there is nothing to fall back to.
        var error = "first";
        var failure = await Assert.ThrowsAsync<InvalidDataException>(() => PrintDocumentResolver.ResolveAsync(
            () => { error = "the platform said no"; return Task.FromResult<InvoicePrintEnvelope?>(null); },
            null, null, () => error, null, "key"));
        Assert.Equal("the platform said no", failure.Message);
        // An unconfirmed sale from the platform ends it, whatever the cache holds.
        await Assert.ThrowsAsync<InvalidDataException>(() => PrintDocumentResolver.ResolveAsync(
            () => throw new InvalidDataException("unconfirmed"), Envelope("cache"), local, () => "", "A-1", "key"));
    }

    [Fact]
    public void Code128_encodes_set_B_with_its_check_symbol_and_refuses_what_it_cannot_encode()
    {
        // "A" is start B (104), 'A' (33), check (104 + 33) % 103 = 34, then the stop.
        var expected = "11010010000" + "10100011000" + "10001011000" + "1100011101011";
        // Modules yields one bool per module, true for a bar. Joined as 1 and 0, they give the
        // 46-module pattern above (11 + 11 + 11 + 13).
        Assert.Equal(expected, string.Concat(Code128.Modules("A")!.Select(m => m ? '1' : '0')));
        // An empty string and characters outside set B, such as Arabic letters, both give null
        // rather than a partial code.
        Assert.Null(Code128.Modules(""));
        Assert.Null(Code128.Modules("قهوة"));
    }

    [Fact]
    public void Html_notes_become_lines_of_plain_text()
    {
        // Paragraphs and br become newlines, other tags are dropped, runs of spaces collapse to
        // one, and &amp; decodes to &.
        Assert.Equal("Thank you!\nReturns within 7 days & with\nreceipt",
            HtmlText.Plain("<p><b>Thank</b> you!</p><p>Returns within   7 days &amp; with<br/>receipt</p>"));
        // A note holding only spaces and &nbsp; yields null, not an empty string.
        Assert.Null(HtmlText.Plain("<p> &nbsp; </p>"));
    }

    [Fact]
    public void Receipt_settings_read_flags_and_size_pictures_by_name_and_paper()
    {
        // The second JSON overrides the first, so order_number reads false while notes still comes
        // from the first. On 80 mm paper the large logo measures 220 by 95, and the signature and
        // the stamp each measure 60.
        var settings = ReceiptSettings.From("""{"order_number":true,"notes":"<p>Hi</p>"}""", """{"order_number":false}""",
            0, true, 80, "large", null, "small", false);
        Assert.False(settings.On("order_number"));
        Assert.Equal("<p>Hi</p>", settings.Text("notes"));
        Assert.Equal((220d, 95d, 60d, 60d), (settings.LogoWidth, settings.LogoHeight, settings.SignatureHeight, settings.StampHeight));
        // JSON that does not parse falls back to defaults, with product_image on and barcode off.
        // With 58 mm paper and these arguments the logo width is 0, and the large signature is 80
        // × 0.72 = 57.6, compared to six decimals.
        var narrow = ReceiptSettings.From("not json", null, 0, false, 58, "large", "large", null, true);
        Assert.Equal(0d, narrow.LogoWidth);
        Assert.Equal(80 * 0.72, narrow.SignatureHeight, 6);
        Assert.True(narrow.On("product_image"));
        Assert.False(narrow.On("barcode"));
    }

    [Fact]
    public void A_label_is_scannable_while_its_bars_stay_wide_enough()
    {
        // The module count of a real 13-digit code is what scannability is judged against.
        var modules = Code128.Modules("6281000000011")!.Length;
        // Keys missing from the stored JSON keep their defaults, so ShowName stays true while
        // showPrice is read as false.
        var spec = LabelSpec.FromStore("""{"widthMm":40,"heightMm":25,"showPrice":false}""");
        Assert.Equal((40d, 25d, false, true), (spec.WidthMm, spec.HeightMm, spec.ShowPrice, spec.ShowName));
        // The same code fits on 40 × 25 mm but not on 30 × 20 mm, and a module count of zero is
        // refused.
        Assert.True(spec.Scannable(modules));
        Assert.False(spec.With(30, 20).Scannable(modules));
        Assert.False(spec.Scannable(0));
        // Malformed JSON yields a LabelSpec equal to new LabelSpec().
        Assert.Equal(new LabelSpec(), LabelSpec.FromStore("{oops"));
    }

    [Fact]
    public void Kitchen_tickets_route_lines_by_category_to_section_printers_and_the_rest_to_the_default()
    {
        using var db = TestData.Fresh();
        // Products 1 to 3 sit in categories 10, 11 and 12. Only 10 and 11 belong to a section, and
        // the Pastry section's category 99 matches no product.
        db.Products.AddRange(new Product { Id = 1, StoreId = 1, CategoryId = 10, Name = "Coffee" },
            new Product { Id = 2, StoreId = 1, CategoryId = 11, Name = "Cake" },
            new Product { Id = 3, StoreId = 1, CategoryId = 12, Name = "Water" });
        db.Invoices.Add(new Invoice { LocalUuid = "u1", StoreId = 1, BranchId = 1, Number = "A-7", OrderNumber = 12, OrderType = "takeaway" });
        // The fourth item has no product, so it has no category and can only go to the default
        // printer.
        db.InvoiceItems.AddRange(
            new InvoiceItem { InvoiceUuid = "u1", ProductId = 1, Name = "قهوة", NameEn = "Coffee", Quantity = 2, Note = "no sugar" },
            new InvoiceItem { InvoiceUuid = "u1", ProductId = 2, Name = "كيك", Quantity = 1 },
            new InvoiceItem { InvoiceUuid = "u1", ProductId = 3, Name = "ماء", Quantity = 3 },
            new InvoiceItem { InvoiceUuid = "u1", ProductId = null, Name = "خدمة", Quantity = 1 });
        db.SaveChanges();
        KitchenSettings.Save(new KitchenSettings
        {
            Enabled = true,
            Sections = [new KitchenSection(1, "Bar", 32, [10]), new KitchenSection(2, "Pastry", 33, [11, 99])],
        });

        // 31 is the printer for unrouted lines. With english: true, NameEn is used where it is
        // set, so Coffee prints in English while items without NameEn keep their Arabic name.
        var tickets = KitchenTickets.ForInvoice("u1", 31, english: true);
        // Tickets come in section order, followed by one with a null section on printer 31 that
        // carries the water and the product-less line.
        Assert.Equal([("Bar", 32L), ("Pastry", 33L), (null, 31L)], tickets.Select(t => (t.Section, t.PrinterId)));
        Assert.Equal(new KitchenTicketLine("Coffee", 2, "no sugar"), tickets[0].Lines.Single());
        Assert.Equal(["ماء", "خدمة"], tickets[2].Lines.Select(l => l.Name));
        // Each ticket copies the invoice's number, order number and order type.
        Assert.Equal(("A-7", 12, "takeaway"), (tickets[0].Number, tickets[0].OrderNumber, tickets[0].OrderType));
        // With no default printer the unrouted lines print nowhere; an unknown invoice routes nothing.
        Assert.Equal(2, KitchenTickets.ForInvoice("u1", 0, english: false).Count);
        Assert.Empty(KitchenTickets.ForInvoice("nope", 31, english: false));
    }

    [Fact]
    public void The_print_repository_round_trips_documents_and_preferences_and_upserts_jobs()
    {
        // Only resets the data; the context is disposed at once because PrintRepository is
        // constructed from ids alone.
        TestData.Fresh().Dispose();
        var repository = new PrintRepository(1, 1, 7);
        // These defaults are returned before anything is saved, and a repository built with the
        // last id 8 reads them separately from id 7.
        Assert.Equal(new PrintPreferences(1, "", 80, 0, 1, true, false), repository.Preferences());
        var preferences = new PrintPreferences(2, "en", 58, 31, 2, false, true);
        repository.SavePreferences(preferences);
        Assert.Equal(preferences, new PrintRepository(1, 1, 7).Preferences());
        Assert.NotEqual(preferences, new PrintRepository(1, 1, 8).Preferences());

        var envelope = new InvoicePrintEnvelope
        {
            Source = "platform", TemplateType = 1, Document = Json("""{"v":1}"""), UsingCachedSettings = true,
            Invoice = new PrintInvoiceHeader { Id = 44, Uuid = "s-44", Number = "A-44", Amount = 12.5m },
        };
        // Load must match the key, template type, language and paper width used by Save; asking
        // for "en" at the same key misses.
        repository.Save("key/1", 1, "ar", 80, envelope);
        var loaded = repository.Load("key/1", 1, "ar", 80)!;
        // UsingCachedSettings was true when saved but loads as false.
        Assert.Equal(("platform", 1, "A-44", 12.5m, false), (loaded.Source, loaded.TemplateType, loaded.Invoice.Number,
            loaded.Invoice.Amount, loaded.UsingCachedSettings));
        Assert.Null(repository.Load("key/1", 1, "en", 80));
        // Saving the same invoice under template type 2, and a local document under key/2, still
        // leaves a single cached invoice: the local build is excluded and the platform invoice is
        // listed once.
        repository.Save("key/1", 2, "ar", 80, envelope);
        // A document the till built itself is no platform invoice to list.
        repository.Save("key/2", 1, "ar", 80, new InvoicePrintEnvelope { Source = "local", Document = envelope.Document, Invoice = new() { Number = "A-2" } });
        Assert.Equal("s-44", repository.CachedInvoices().Single().Uuid);

        // RecordJob keeps one row per job id. job1 goes from "sending" to "failed" with its error,
        // and job2, recorded with true and no status, reads "printed".
        repository.RecordJob("job1", "key/1", 1, "ar", 31, 2, false, null, "sending");
        repository.RecordJob("job2", "key/2", 1, "ar", 31, 1, true, null);
        repository.RecordJob("job1", "key/1", 1, "ar", 31, 2, false, "paper out");
        Assert.Equal([("job2", "printed", null), ("job1", "failed", "paper out")],
            repository.Jobs().Select(j => (j.JobId, j.Status, j.Error)));
    }

    [Fact]
    public async Task The_print_queue_runs_one_job_at_a_time_and_refuses_a_repeat_while_it_waits()
    {
        // running counts the jobs inside Job at the same moment, and most keeps the peak, which
        // stays 1 only if the queue runs jobs one at a time.
        var queue = new PrintJobQueue();
        var running = 0;
        var most = 0;
        var release = new TaskCompletionSource();
        // Every job blocks on release, so the first holds the queue while the second waits behind
        // it.
        async Task<PrintOutcome> Job()
        {
            most = Math.Max(most, Interlocked.Increment(ref running));
            await release.Task;
            Interlocked.Decrement(ref running);
            return new PrintOutcome { Ok = true };
        }
        var first = queue.RunAsync("inv-1", 31, Job);
        var second = queue.RunAsync("inv-2", 31, Job);
        Assert.True(queue.IsBusy);
        // A third request for inv-2, which is already waiting, returns at once with
        // print.already_queued instead of queuing again.
        Assert.Equal("print.already_queued", (await queue.RunAsync("inv-2", 31, Job)).ErrorKey);
        // Releasing lets both queued jobs finish in turn, after which the queue reports idle.
        release.SetResult();
        Assert.True((await first).Ok && (await second).Ok);
        Assert.Equal(1, most);
        Assert.False(queue.IsBusy);
    }
}
