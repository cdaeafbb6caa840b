// Part of the stand-in for the maker's platform (see Program.cs): uploaded invoices, their print documents, PDFs and e-mails.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using QRCoder;
using static TellaVia.Stubs.PlatformApi.Platform;

namespace TellaVia.Stubs.PlatformApi;

/// <summary>
/// The platform's invoices: what tills upload, and the print document (schema version 1), PDF and
/// e-mail of each, all made from what was uploaded.
/// </summary>
internal static class Invoices
{
    public static void Map(WebApplication app, JsonObject data, Lock gate, Func<HttpRequest, JsonObject?> caller)
    {
        // The invoice a key names in the caller's store: the till's uuid or the platform's key.
        JsonObject? Find(string key, JsonObject user) => Rows(data, "invoices").FirstOrDefault(i =>
            (long)i["storeId"]! == (long)user["storeId"]! && ((string?)i["uuid"] == key || (string?)i["key"] == key));

        app.MapPost("/invoices", (JsonObject body, HttpRequest request) =>
        {
            if (caller(request) is not { } user) return Error(401, "Sign in again.");
            if (((string?)body["uuid"])?.Trim() is not { Length: > 0 } uuid) return Error(422, "An invoice needs its uuid.");
            lock (gate)
            {
                // Uploading the same invoice again answers as the first time.
                var invoice = Find(uuid, user);
                if (invoice is null)
                {
                    var invoices = data["invoices"]!.AsArray();
                    var id = NextId(invoices);
                    invoice = body.DeepClone().AsObject();
                    invoice["id"] = id;
                    invoice["key"] = "inv-" + id.ToString(CultureInfo.InvariantCulture);
                    invoice["number"] = "INV-" + id.ToString("000000", CultureInfo.InvariantCulture);
                    invoice["storeId"] = (long)user["storeId"]!;
                    invoices.Add(invoice);
                    Promotions.Settle(data, invoice);
                }
                return Results.Json(new JsonObject { ["key"] = (string?)invoice["key"], ["number"] = (string?)invoice["number"] },
                    statusCode: 201);
            }
        });

        app.MapGet("/invoices/{key}/print", (string key, int type, string lang, int width, HttpRequest request) =>
        {
            if (caller(request) is not { } user) return Error(401, "Sign in again.");
            lock (gate)
            {
                if (Find(key, user) is not { } invoice) return Error(404, "No such invoice.");
                var en = lang == "en";
                return Results.Json(new JsonObject
                {
                    ["source"] = "platform",
                    ["templateType"] = type,
                    ["family"] = (type == 1 ? "receipt" : type == 4 ? "issuance" : "simplified") + "." + (en ? "en" : "ar"),
                    ["document"] = Document(invoice, Rows(data, "stores").First(s => (long)s["storeId"]! == (long)user["storeId"]!),
                        type, en, width),
                    ["invoice"] = new JsonObject
                    {
                        ["id"] = (long)invoice["id"]!, ["uuid"] = (string?)invoice["key"], ["number"] = (string?)invoice["number"],
                        ["amount"] = invoice["total"]?.DeepClone(), ["customer"] = invoice["customer"]?.DeepClone(),
                        ["createdAt"] = invoice["issuedAt"]?.DeepClone(), ["status"] = invoice["kind"]?.DeepClone(),
                    },
                });
            }
        });

        app.MapGet("/invoices/{key}/pdf", (string key, HttpRequest request) =>
        {
            if (caller(request) is not { } user) return Error(401, "Sign in again.");
            lock (gate)
            {
                return Find(key, user) is { } invoice
                    ? Results.File(Pdf($"Invoice {invoice["number"]}", $"Total {Amount(invoice, "total")} SAR",
                        $"VAT {Amount(invoice, "tax")} SAR"), "application/pdf")
                    : Error(404, "No such invoice.");
            }
        });

        app.MapPost("/invoices/{key}/email", (string key, int type, string lang, JsonObject body, HttpRequest request) =>
        {
            if (caller(request) is not { } user) return Error(401, "Sign in again.");
            var email = ((string?)body["email"])?.Trim() ?? "";
            if (!email.Contains('@')) return Error(422, "The e-mail address is not valid.");
            lock (gate)
            {
                if (Find(key, user) is not { } invoice) return Error(404, "No such invoice.");
                var queue = data["emails"]!.AsArray();
                queue.Add(new JsonObject { ["invoice"] = (string?)invoice["key"], ["email"] = email, ["type"] = type, ["lang"] = lang });
                return Results.Json(new JsonObject { ["queued"] = queue.Count }, statusCode: 202);
            }
        });
    }

    /// <summary>The print document of an uploaded invoice.</summary>
    private static JsonObject Document(JsonObject invoice, JsonObject store, int type, bool en, int width)
    {
        string T(string ar, string english) => en ? english : ar;
        var kind = (int?)invoice["kind"] ?? 1;
        var taxable = kind is not (2 or 16);
        var lines = invoice["lines"]?.AsArray().Select(l => l!.AsObject()).ToList() ?? [];
        JsonObject Row(string label, string? value, bool ltr) => new() { ["label"] = label, ["value"] = value, ["ltr"] = ltr };
        var payments = new JsonArray();
        foreach (var (field, ar, english) in new[] { ("cash", "نقدي", "Cash"), ("network", "شبكة", "Card"), ("bank", "تحويل", "Transfer") })
            if (Amount(invoice, field) is var paid && paid != "0.00")
                payments.Add(new JsonObject { ["method"] = T(ar, english), ["amount"] = paid });
        var qr = taxable && (string?)invoice["qr"] is { Length: > 0 } payload
            ? new JsonObject
            {
                ["src"] = "data:image/png;base64," + Convert.ToBase64String(
                    new PngByteQRCode(new QRCodeGenerator().CreateQrCode(payload, QRCodeGenerator.ECCLevel.M)).GetGraphic(6)),
                ["caption"] = T("امسح الرمز للتحقق من الفاتورة", "Scan to verify the invoice"),
                ["phase"] = 1,
            }
            : null;
        return new JsonObject
        {
            ["v"] = 1,
            ["source"] = "platform",
            ["lang"] = en ? "en" : "ar",
            ["dir"] = en ? "ltr" : "rtl",
            ["paper"] = type == 1 ? "thermal" : "a4",
            ["width_mm"] = width == 58 ? 58 : 80,
            ["kind"] = kind == 2 ? "quote" : kind == 16 ? "draft" : "sale",
            ["doc_no"] = (string?)invoice["number"],
            ["title"] = new JsonObject
            {
                ["text"] = kind == 2 ? T("عرض سعر", "Quotation") : T("فاتورة ضريبية مبسطة", "Simplified tax invoice"),
                ["qr"] = qr is not null,
            },
            ["order_no"] = null,
            ["order_type"] = null,
            ["issuer"] = new JsonObject
            {
                ["name"] = (string?)store["name"],
                ["lines"] = new JsonArray(new JsonObject { ["text"] = T("الرقم الضريبي ", "VAT no. ") + (string?)store["vatNumber"] }),
                ["logo"] = null,
                ["logo_size"] = (string?)store["logoSize"] ?? "medium",
            },
            ["customer"] = (string?)invoice["customer"] is { Length: > 0 } customer
                ? new JsonArray(Row(T("العميل", "Customer"), customer, false)) : new JsonArray(),
            ["meta"] = new JsonArray(Row(T("رقم الفاتورة", "Invoice no."), (string?)invoice["number"], true),
                Row(T("التاريخ", "Date"), DateTime.TryParse((string?)invoice["issuedAt"], CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var issuedAt) ? issuedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : null, true)),
            ["columns"] = new JsonArray(
                new JsonObject { ["key"] = "name", ["label"] = T("الصنف", "Item"), ["w"] = null },
                new JsonObject { ["key"] = "qty", ["label"] = T("الكمية", "Qty"), ["w"] = "15%" },
                new JsonObject { ["key"] = "total", ["label"] = T("الإجمالي", "Total"), ["w"] = "25%" }),
            ["lines"] = new JsonArray(lines.Select((l, n) => (JsonNode)new JsonObject
            {
                ["n"] = (n + 1).ToString(CultureInfo.InvariantCulture),
                ["name"] = en && (string?)l["nameEn"] is { Length: > 0 } nameEn ? nameEn : (string?)l["name"],
                ["qty"] = ((decimal?)l["quantity"] ?? 0).ToString("0.###", CultureInfo.InvariantCulture),
                ["total"] = Amount(l, "total"),
                ["_sub"] = (string?)l["note"] ?? "",
            }).ToArray()),
            ["totals"] = new JsonArray(new[]
            {
                Row(T("المجموع", "Subtotal"), lines.Sum(l => (decimal?)l["total"] ?? 0).ToString("0.00", CultureInfo.InvariantCulture), true),
                Amount(invoice, "discount") is var discount && discount != "0.00" ? Row(T("الخصم", "Discount"), "-" + discount, true) : null,
                Row(T("الضريبة", "VAT"), Amount(invoice, "tax"), true),
                Row(T("الإجمالي", "Total"), Amount(invoice, "total"), true),
            }.OfType<JsonNode>().ToArray()),
            ["payments"] = payments,
            ["qr"] = qr,
            ["barcode"] = null,
            ["stamps"] = new JsonObject
            {
                ["signature"] = new JsonObject { ["src"] = null, ["size"] = (string?)store["signatureSize"] ?? "medium" },
                ["stamp"] = new JsonObject { ["src"] = null, ["size"] = (string?)store["stampSize"] ?? "medium" },
            },
            ["notes"] = new JsonObject { ["top"] = null, ["terms"] = null, ["footer"] = T("شكراً لزيارتكم", "Thank you for your visit") },
        };
    }

    private static string Amount(JsonObject row, string field) =>
        ((decimal?)row[field] ?? 0).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>A one-page PDF of a few lines of Latin text.</summary>
    private static byte[] Pdf(params string[] lines)
    {
        var text = string.Join("\n", lines.Select((l, i) =>
            $"BT /F1 14 Tf 72 {760 - i * 22} Td ({l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")}) Tj ET"));
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {Encoding.ASCII.GetByteCount(text)} >>\nstream\n{text}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
            pdf.Append(CultureInfo.InvariantCulture, $"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = Encoding.ASCII.GetByteCount(pdf.ToString());
        pdf.Append(CultureInfo.InvariantCulture, $"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append(CultureInfo.InvariantCulture, $"{offset:0000000000} 00000 n \n");
        pdf.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
