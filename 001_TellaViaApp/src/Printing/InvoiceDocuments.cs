/*
 * Produces the schema-v1 JSON print document for an issued invoice, either fetched from the server
 * or built locally from the saved sale, and turns such a document back into a raster receipt
 * model. LoadAsync checks the template and reads the per-device cache. It then hands
 * PrintDocumentResolver three sources: a server fetch, the cached copy and an optional local
 * builder. Whatever comes back gets local order details merged in and is saved to the cache unless
 * it reports cached settings. Server documents have remote images swapped for data URIs by
 * EmbedImagesAsync, and ThermalModel reads the same JSON shape back, with Key and Column mapping
 * column keys in each direction.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using TellaVia.App.Views.Receipt;
using TellaVia.Core.Api;
using TellaVia.Core.Printing;
using TellaVia.Core.Sales;

namespace TellaVia.App.Printing;

/// <summary>Resolves and builds invoice print documents in the
/// fixed cross-client schema version 1.</summary>
public static class InvoiceDocuments
{
    /// <summary>Cache repository in the login device's scope.</summary>
    public static PrintRepository Repository()
    {
        // Cache entries are scoped to the resolved store and device, and the user id is clamped to
        // at least 1, so a session whose id is 0 or negative shares the entries of user 1.
        var (storeId, deviceId) = Core.Sync.DeviceScope.Resolve();
        return new PrintRepository(storeId, deviceId,
            Math.Max(1, Core.Auth.Session.UserId));
    }

    /// <summary>Document for an issued invoice and template.</summary>
    /// <exception cref="InvalidDataException">Invalid template, an
    /// unconfirmed sale, or an invalid document.</exception>
    public static async Task<InvoicePrintEnvelope> LoadAsync(
        IssuedDocument invoice, int type, string language, int width)
    {
        // The template check runs before any cache read or network call, so a disallowed template
        // and kind pair never reaches the server.
        if (!InvoiceTemplates.Allowed(type, invoice.Kind))
        {
            throw new InvalidDataException("Invalid template for this document.");
        }
        var repository = Repository();
        // The cached copy is read up front and passed to the resolver as one candidate; the
        // resolver decides whether it is used.
        var cached = repository.Load(
            invoice.ServerKey, type, language, width);
        // The resolver reads this message lazily through the delegate passed below, so after a
        // failed request it sees the server's BestError rather than this default.
        var error = "This invoice requires a saved server print document.";
        var document = await PrintDocumentResolver.ResolveAsync(
            async () =>
            {
                // Only synced invoices with a signed-in user holding a non-empty token are
                // fetched; in every other case the delegate returns null and the resolver must use
                // the cache or the local builder.
                if (invoice.SyncState == "synced"
                    && Core.Auth.Session.Current() is { ApiToken.Length: > 0 } user)
                {
                    using var api = new AlvirelApi { Token = user.ApiToken };
                    var result = await api.PrintDocumentAsync(
                        invoice.ServerKey, type, language, width);
                    var fresh = result.Data;
                    if (result.Ok && fresh is not null)
                    {
                        // A server document for an invoice with no local uuid and an unknown
                        // amount is refused unless the server's invoice header is a confirmed paid
                        // sale; the refusal carries the localized issue-failed hint.
                        if (invoice.LocalUuid.Length == 0
                            && !invoice.AmountKnown
                            && !IssuedDocument.IsConfirmedPaidSale(fresh.Invoice))
                        {
                            throw new InvalidDataException(
                                Localization.L.Instance["print.issue_failed_hint"]);
                        }
                        // Validation comes before embedding, so a malformed document fails without
                        // starting any downloads; embedding reuses this api instance, which is
                        // disposed when the delegate returns.
                        PrintDocuments.Validate(fresh.Document);
                        await EmbedImagesAsync(fresh, api);
                        return fresh;
                    }
                    error = result.BestError;
                    // A 404 for an invoice that may be built locally starts a sync of group 1 for
                    // this device scope, but this attempt still returns null.
                    if (result.HttpStatus == 404
                        && !invoice.RequiresServerDocument)
                    {
                        var (storeId, deviceId) =
                            Core.Sync.DeviceScope.Resolve();
                        await new Core.Sync.SyncService(api)
                            .SyncGroupAsync(1, storeId, deviceId);
                    }
                    return null;
                }
                return null;
            },
            cached,
            invoice.RequiresServerDocument
                ? null
                : () => BuildLocal(invoice, type, language, width),
            () => error,
            invoice.LocalUuid.Length > 0 ? invoice.Number : null,
            invoice.SyncState == "synced" ? invoice.ServerKey : null);

        // Order details are merged whatever the source, so server and cached documents also show
        // the current local order number and type.
        WithOrderDetails(document, invoice, type, language);
        // An envelope that reports UsingCachedSettings is not written back, so the stored entry is
        // not replaced by itself.
        if (!document.UsingCachedSettings)
        {
            repository.Save(
                invoice.ServerKey, type, language, width, document);
        }
        return document;
    }
    /// <summary>
    /// Only invoices with a local uuid and a saved row are touched; after that, order_no and
    /// order_type are always written, as null when not applicable, replacing whatever the resolved
    /// document held.
    /// </summary>
    private static void WithOrderDetails(InvoicePrintEnvelope envelope,
        IssuedDocument invoice, int type, string language)
    {
        if (invoice.LocalUuid.Length == 0)
        {
            return;
        }
        string? orderNumber = null;
        string? orderType = null;
        using (var db = Core.Data.PosDatabase.Open())
        {
            var saved = db.Invoices.AsNoTracking()
                .FirstOrDefault(i => i.LocalUuid == invoice.LocalUuid);
            if (saved is null)
            {
                return;
            }
            var settings = db.TemplateInvoices.AsNoTracking()
                .FirstOrDefault(t => t.StoreId == saved.StoreId
                    && t.Type == type);
            // A missing type 5 template falls back to the store's type 2 template; BuildLocal
            // applies the same fallback.
            if (settings is null && type == 5)
            {
                settings = db.TemplateInvoices.AsNoTracking()
                    .FirstOrDefault(t => t.StoreId == saved.StoreId
                        && t.Type == 2);
            }
            // The order number is shown only when it is positive, the kind is taxable, the
            // template has contents and those settings enable order_number; for example,
            // OrderNumber 17 becomes "17" in invariant culture.
            if (saved.OrderNumber is > 0
                && InvoiceKind.IsTaxable(invoice.Kind)
                && settings?.Contents is { Length: > 0 } contents
                && ReceiptSettings.From(contents, null, 0, true, 80,
                    null, null, null, type == 5).On("order_number"))
            {
                orderNumber = saved.OrderNumber.Value
                    .ToString(CultureInfo.InvariantCulture);
            }
            // The order type label is set for every taxable kind, independent of the template, in
            // the requested language.
            if (InvoiceKind.IsTaxable(invoice.Kind))
            {
                orderType = KitchenTicketView.OrderTypeLabel(
                    Localization.L.For(language), saved.OrderType);
            }
        }
        // JsonElement is read-only, so the document is parsed into a mutable JsonObject, edited,
        // then reserialized into the envelope.
        var document = JsonNode.Parse(
            envelope.Document.GetRawText())!.AsObject();
        document["order_no"] = orderNumber is null ? null : new JsonObject
        {
            ["label"] = Localization.L.For(language)["print.order_no"],
            ["value"] = orderNumber,
        };
        document["order_type"] = orderType;
        envelope.Document = JsonSerializer.SerializeToElement(
            document);
    }
    /// <summary>Embed remote images as data URIs.  Failures blank the
    /// image rather than abort the preview.</summary>
    public static async Task EmbedImagesAsync(
        InvoicePrintEnvelope envelope, AlvirelApi api)
    {
        // The same parse, edit and reserialize approach is used, because replacing image values
        // needs a mutable tree.
        var root = JsonNode.Parse(envelope.Document.GetRawText())!;
        // Collect first, then fetch concurrently.
        var leaves = new List<(JsonObject Parent, string Key, string Url)>();
        // Only properties named src, img or logo whose string value is an absolute http or https
        // URI are collected; every other property is recursed into. A data URI has the scheme
        // "data", so images that are already embedded are left as they are.
        void Walk(JsonNode? n)
        {
            if (n is JsonObject o)
            {
                // Carrier fields only: recursing into a header or item
                // cell would treat an invoice's own click link as an image
                // and request it.
                foreach (var p in o.ToArray())
                {
                    if (p.Key is "src" or "img" or "logo"
                        && p.Value is JsonValue v && v.TryGetValue(out string? s)
                        && Uri.TryCreate(s, UriKind.Absolute, out var u)
                        && (u.Scheme == "https" || u.Scheme == "http"))
                    {
                        leaves.Add((o, p.Key, s));
                    }
                    else
                    {
                        Walk(p.Value);
                    }
                }
            }
            else if (n is JsonArray a)
            {
                foreach (var c in a)
                {
                    Walk(c);
                }
            }
        }
        Walk(root);

        // At most four downloads at a time.
        var limiter = new SemaphoreSlim(4);
        try
        {
            // Each leaf waits for a slot and then downloads with a four-second timeout. A result
            // of 1 to 7,999,999 bytes becomes a base64 data URI, while null, empty or larger
            // results set the field to null.
            await Task.WhenAll(leaves.Select(async entry =>
            {
                await limiter.WaitAsync();
                try
                {
                    var bytes = await api.DownloadAsync(
                        entry.Url, TimeSpan.FromSeconds(4));
                    entry.Parent[entry.Key] = bytes is { Length: > 0 and < 8_000_000 }
                        ? "data:image/png;base64," + Convert.ToBase64String(bytes)
                        : null;
                }
                catch (Exception ex) when (ex is TaskCanceledException
                    or HttpRequestException)
                {
                    // Only timeouts, cancellations and HTTP errors blank the image; any other
                    // exception surfaces through Task.WhenAll.
                    entry.Parent[entry.Key] = null;
                }
                finally
                {
                    // Releasing in finally lets a failed download free its slot, so the remaining
                    // leaves are not starved.
                    limiter.Release();
                }
            }));
        }
        finally
        {
            // Disposal happens only after WhenAll has finished, when no task can still wait on or
            // release the semaphore.
            limiter.Dispose();
        }
        // The whole tree is reserialized, including blanked fields, whose values are now JSON
        // null.
        envelope.Document = JsonSerializer.SerializeToElement(root);
    }
    /// <summary>Client-built document from the saved sale.</summary>
    public static InvoicePrintEnvelope BuildLocal(
        IssuedDocument invoice, int type, string language, int width)
    {
        // An invoice that cannot print is refused before any model or database work.
        if (!invoice.CanPrint)
        {
            throw new InvalidDataException("Invoice is not ready to print.");
        }
        // A null model means the saved sale was not found, and that case is turned into
        // InvalidDataException.
        ReceiptModel? model = ReceiptPrinter.BuildModel(
            invoice.LocalUuid, type, language, width)
            ?? throw new InvalidDataException("Saved invoice was not found.");
        // Widths are written as invariant percent strings, so 12.5 becomes "12.5%"; zero or
        // negative widths become null. The product column aligns to start and all others align to
        // center.
        var columns = model.Columns.Select((c, n) => new
        {
            key = Key(c.Key),
            label = model.ColumnLabels[n],
            w = c.WidthPercent > 0
                ? c.WidthPercent.ToString(CultureInfo.InvariantCulture) + "%"
                : null,
            align = c.Key == ReceiptColumn.Product ? "start" : "center",
        }).ToArray();
        // Every cell key starts out blank, img starts as null and the row number is 1-based. Model
        // cells are then copied by column position, so a row-number column in the model overwrites
        // the default "n".
        var lines = model.Lines.Select((line, n) =>
        {
            var cells = new Dictionary<string, object?>
            {
                ["n"] = (n + 1).ToString(CultureInfo.InvariantCulture),
                ["name"] = "", ["qty"] = "", ["price"] = "",
                ["discount"] = "", ["net"] = "", ["rate"] = "",
                ["tax"] = "", ["total"] = "", ["unit"] = "", ["sku"] = "",
                ["img"] = null,
                ["_sub"] = line.SubText,
            };
            for (var column = 0; column < model.Columns.Count; column++)
            {
                cells[Key(model.Columns[column].Key)] = line.Cells[column];
            }
            return cells;
        }).ToArray();
        // These defaults stand if the store row is missing or has no size values.
        var logoSize = "medium";
        var signatureSize = "medium";
        var stampSize = "medium";
        using (var db = Core.Data.PosDatabase.Open())
        {
            // Item rows are read in Id order and later paired with model lines by index.
            var rows = db.InvoiceItems.AsNoTracking()
                .Where(i => i.InvoiceUuid == invoice.LocalUuid)
                .OrderBy(i => i.Id)
                .ToArray();
            // First throws if no saved invoice matches the local uuid.
            var savedInvoice = db.Invoices.AsNoTracking().First(
                i => i.LocalUuid == invoice.LocalUuid);
            var template = db.TemplateInvoices.AsNoTracking()
                .FirstOrDefault(t => t.StoreId == savedInvoice.StoreId
                    && t.Type == type);
            if (template is null && type == 5)
            {
                template = db.TemplateInvoices.AsNoTracking()
                    .FirstOrDefault(t => t.StoreId == savedInvoice.StoreId
                        && t.Type == 2);
            }
            var store = db.Stores.AsNoTracking()
                .FirstOrDefault(s => s.StoreId == savedInvoice.StoreId);
            logoSize = store?.LogoSize ?? "medium";
            signatureSize = store?.SignatureSize ?? "medium";
            stampSize = store?.StampSize ?? "medium";
            var settings = ReceiptSettings.From(template?.Contents, null, 0,
                true, 80, null, null, null, type == 5);
            // Product thumbnails from the local image cache; the column only
            // stays when some thumbnail is known.
            if (type != 1 && settings.On("product_image"))
            {
                // The image column goes directly after the first column, so [n, name, qty] becomes
                // [n, img, name, qty]; type 1 never gets it.
                columns = [
                    .. columns.Take(1),
                    new
                    {
                        key = "img",
                        label = language == "en" ? "Image" : "الصورة",
                        w = "8%",
                        align = "center",
                    },
                    .. columns.Skip(1),
                ];
                // Math.Min keeps the loop inside both arrays when the item and line counts differ.
                // A product not found in this store, or an image without a cached file, leaves img
                // as null.
                for (var n = 0; n < Math.Min(rows.Length, lines.Length); n++)
                {
                    var product = db.Products.AsNoTracking().FirstOrDefault(
                        p => p.Id == rows[n].ProductId
                            && p.StoreId == savedInvoice.StoreId);
                    var path = Core.Media.ImageCache.PathFor(
                        savedInvoice.StoreId, product?.Image);
                    if (path is not null)
                    {
                        lines[n]["img"] = "data:image/png;base64,"
                            + Convert.ToBase64String(File.ReadAllBytes(path));
                    }
                }
            }
        }
        // The image column is dropped whenever no line has a thumbnail, which also covers the case
        // where it was never added.
        if (!lines.Any(l => l["img"] is string))
        {
            columns = columns.Where(c => c.key != "img").ToArray();
        }
        // Property names serialize exactly as written and become the schema keys. order_no and
        // order_type start as null and are filled by WithOrderDetails; kind 2 maps to "quote", 16
        // to "draft" and anything else to "sale", and dir is "ltr" only for "en".
        var document = new
        {
            v = 1,
            source = "browser",
            lang = language,
            dir = language == "en" ? "ltr" : "rtl",
            paper = InvoiceTemplates.Get(type).Paper,
            width_mm = width,
            kind = invoice.Kind == 2 ? "quote"
                : invoice.Kind == 16 ? "draft" : "sale",
            doc_no = invoice.Number,
            title = new
            {
                text = model.Title,
                qr = InvoiceKind.IsTaxable(invoice.Kind)
                    && model.QrPayload is not null,
            },
            order_no = (string?)null,
            order_type = (object?)null,
            issuer = new
            {
                name = model.StoreName,
                lines = model.MetaLines.Select(t => new { text = t, ltr = false }),
                logo = model.LogoDataUri,
                logo_size = logoSize,
            },
            customer = model.CustomerRows.Select(r => new
            {
                label = r.Label, value = r.Value, ltr = r.Ltr,
            }),
            meta = model.InvoiceRows.Select(r => new
            {
                label = r.Label, value = r.Value, ltr = r.Ltr,
            }),
            columns,
            lines,
            total_words = (string?)null,
            totals = model.Totals.Select(t => new
            {
                label = t.Label, value = t.Value,
            }),
            payments = Array.Empty<object>(),
            qr = model.QrPayload is null ? null : new
            {
                src = "data:image/png;base64,"
                    + Convert.ToBase64String(
                        Core.Auth.PairingService.QrPng(model.QrPayload, 6)),
                alt = language == "en" ? "Tax invoice QR" : "رمز الفاتورة الضريبية",
                phase = TaxQrLayout.Phase(model.QrPayload),
                sizeMm = TaxQrLayout.SizeMm(
                    TaxQrLayout.Phase(model.QrPayload), type == 1, width),
            },
            barcode = model.Barcode is null ? null : new
            {
                src = BarcodeImage(model.Barcode),
                caption = model.BarcodeCaption,
            },
            stamps = new
            {
                signature = new
                {
                    src = model.SignatureDataUri,
                    alt = "",
                    size = signatureSize,
                },
                stamp = new
                {
                    src = model.StampDataUri,
                    alt = "",
                    size = stampSize,
                },
            },
            notes = new
            {
                top = model.Notes,
                terms = (string?)null,
                footer = model.Footer,
            },
        };
        // The local document goes through the same validator as server documents, so both sources
        // must meet the same schema rules.
        var element = JsonSerializer.SerializeToElement(document);
        PrintDocuments.Validate(element);
        // The invoice kind is carried as the header Status, and the header amount comes from the
        // invoice total.
        return new InvoicePrintEnvelope
        {
            Source = "local",
            TemplateType = type,
            Family = InvoiceTemplates.Get(type).Family(language),
            Document = element,
            Invoice = new PrintInvoiceHeader
            {
                Number = invoice.Number,
                Amount = invoice.Total,
                Status = invoice.Kind,
            },
        };
    }

    /// <summary>Build the legacy raster receipt model from a schema-v1
    /// document.</summary>
    public static ReceiptModel ThermalModel(
        JsonElement doc, Core.Data.Entities.Printer printer)
    {
        // The columns are read once. Each line's cells are then looked up by each column's key, so
        // the cell order follows the column order and keys absent from a line come back through
        // PrintDocuments.Text.
        var columns = PrintDocuments.Rows(PrintDocuments.Part(doc, "columns"))
            .ToArray();
        var issuer = PrintDocuments.Part(doc, "issuer");
        var stamps = PrintDocuments.Part(doc, "stamps");
        // Only the three size strings are supplied here, and ReceiptSettings turns them into the
        // logo, signature and stamp dimensions used below.
        var sizes = ReceiptSettings.From(
            null, null, 0, true, 80,
            PrintDocuments.Text(issuer, "logo_size"),
            PrintDocuments.Text(
                PrintDocuments.Part(stamps, "signature"), "size"),
            PrintDocuments.Text(
                PrintDocuments.Part(stamps, "stamp"), "size"),
            false);
        // ltr is true only for a JSON true literal; a missing value, a string or any other kind
        // counts as false.
        ReceiptRow Row(JsonElement r) => new()
        {
            Label = PrintDocuments.Text(r, "label"),
            Value = PrintDocuments.Text(r, "value"),
            Ltr = PrintDocuments.Part(r, "ltr").ValueKind == JsonValueKind.True,
        };
        // The barcode is regenerated from doc_no with Code128 whenever the barcode part is an
        // object, ignoring its embedded image. Only the column keyed "total" is marked as the
        // total column.
        var model = new ReceiptModel
        {
            Language = PrintDocuments.Text(doc, "lang"),
            Title = PrintDocuments.Text(PrintDocuments.Part(doc, "title"), "text"),
            OrderNumber = PrintDocuments.Text(
                PrintDocuments.Part(doc, "order_no"), "value"),
            OrderLabel = PrintDocuments.Text(
                PrintDocuments.Part(doc, "order_no"), "label"),
            OrderType = PrintDocuments.Text(doc, "order_type"),
            StoreName = PrintDocuments.Text(issuer, "name"),
            MetaLines = PrintDocuments.Rows(PrintDocuments.Part(issuer, "lines"))
                .Select(r => PrintDocuments.Text(r, "text")).ToArray(),
            LogoWidth = sizes.LogoWidth,
            LogoHeight = sizes.LogoHeight,
            SignatureHeight = sizes.SignatureHeight,
            StampHeight = sizes.StampHeight,
            LogoDataUri = PrintDocuments.Text(issuer, "logo"),
            InvoiceRows = PrintDocuments.Rows(PrintDocuments.Part(doc, "meta"))
                .Select(Row).ToArray(),
            CustomerRows = PrintDocuments.Rows(
                    PrintDocuments.Part(doc, "customer"))
                .Select(Row).ToArray(),
            Columns = columns.Select(c => new ReceiptColumnSpec(
                Column(PrintDocuments.Text(c, "key")),
                Percent(PrintDocuments.Text(c, "w")),
                PrintDocuments.Text(c, "key") == "total")).ToArray(),
            ColumnLabels = columns.Select(c => PrintDocuments.Text(c, "label"))
                .ToArray(),
            Lines = PrintDocuments.Rows(PrintDocuments.Part(doc, "lines"))
                .Select(r => new ReceiptLine
                {
                    Cells = columns.Select(c =>
                        PrintDocuments.Text(r, PrintDocuments.Text(c, "key"))).ToArray(),
                    SubText = PrintDocuments.Text(r, "_sub"),
                }).ToArray(),
            Totals = PrintDocuments.Rows(PrintDocuments.Part(doc, "totals"))
                .Select(r => new ReceiptTotal
                {
                    Label = PrintDocuments.Text(r, "label"),
                    Value = PrintDocuments.Text(r, "value"),
                }).ToArray(),
            QrDataUri = PrintDocuments.Text(PrintDocuments.Part(doc, "qr"), "src"),
            QrSizeMm = TaxQrLayout.SizeMm(doc),
            SignatureDataUri = PrintDocuments.Text(
                PrintDocuments.Part(stamps, "signature"), "src"),
            StampDataUri = PrintDocuments.Text(
                PrintDocuments.Part(stamps, "stamp"), "src"),
            Barcode = PrintDocuments.Part(doc, "barcode").ValueKind
                    == JsonValueKind.Object
                ? Code128.Modules(PrintDocuments.Text(doc, "doc_no"))
                : null,
            BarcodeCaption = PrintDocuments.Text(doc, "doc_no"),
            Notes = HtmlText.Plain(PrintDocuments.Text(
                PrintDocuments.Part(doc, "notes"), "top")),
            Footer = HtmlText.Plain(PrintDocuments.Text(
                PrintDocuments.Part(doc, "notes"), "footer")),
            ContentWidth = ReceiptPrinter.ContentWidthOf(printer),
        };

        return model;
    }

    /// <summary>
    /// Each module is drawn as a bar 2 pixels wide and 50 pixels high on a white background at 96
    /// DPI, so 100 modules give a 200 by 50 PNG data URI.
    /// </summary>
    private static string? BarcodeImage(bool[] modules)
    {
        var visual = new System.Windows.Media.DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(
                System.Windows.Media.Brushes.White,
                null,
                new System.Windows.Rect(0, 0, modules.Length * 2, 50));
            for (var i = 0; i < modules.Length; i++)
            {
                if (modules[i])
                {
                    context.DrawRectangle(
                        System.Windows.Media.Brushes.Black,
                        null,
                        new System.Windows.Rect(i * 2, 0, 2, 50));
                }
            }
        }
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            modules.Length * 2, 50, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);

        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// Only trailing percent signs are removed, so "12.5%" gives 12.5, while an empty or
    /// unparseable string gives 0.
    /// </summary>
    internal static double Percent(string s) =>
        double.TryParse(s.TrimEnd('%'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var value) ? value : 0;
    /// <summary>
    /// Every member without its own arm maps to "total", so several members can share that key.
    /// </summary>
    internal static string Key(ReceiptColumn c) => c switch
    {
        ReceiptColumn.RowNumber => "n",
        ReceiptColumn.Sku => "sku",
        ReceiptColumn.Product => "name",
        ReceiptColumn.Unit => "unit",
        ReceiptColumn.Quantity => "qty",
        ReceiptColumn.Price => "price",
        ReceiptColumn.Discount => "discount",
        ReceiptColumn.Net => "net",
        ReceiptColumn.Rate => "rate",
        ReceiptColumn.Tax => "tax",
        _ => "total",
    };
    /// <summary>
    /// This is a linear search in enum order, so "total" resolves to the first member whose key is
    /// total. An unknown key yields default(ReceiptColumn), the enum's zero value.
    /// </summary>
    private static ReceiptColumn Column(string s) =>
        Enum.GetValues<ReceiptColumn>().FirstOrDefault(c => Key(c) == s);
}
