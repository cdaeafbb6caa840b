// Part of the stand-in for ZATCA's e-invoicing gateway (see Program.cs): reporting, with the checks it can make.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace TellaVia.Stubs.ZatcaGateway;

/// <summary>The stand-in gateway; tests start it in-process, `dotnet run` starts it alone.</summary>
public static class Gateway
{
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var csids = JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "csids.json")))!;
        var accepted = new ConcurrentDictionary<string, byte>();

        app.MapPost("/invoices/reporting/single", (HttpRequest request, ReportingRequest body) =>
        {
            if (!Authorized(request.Headers.Authorization.ToString(), csids)) return Results.Unauthorized();
            var errors = new List<object>();
            if (request.Headers["Accept-Version"] != "V2")
                errors.Add(Message("ERROR", "invalid-request-version", "Accept-Version must be V2"));
            byte[]? invoice = null;
            try { invoice = Convert.FromBase64String(body.Invoice ?? ""); }
            catch (FormatException) { errors.Add(Message("ERROR", "invalid-invoice", "invoice is not base64")); }
            if (invoice is { Length: > 0 })
            {
                if (Convert.ToBase64String(SHA256.HashData(invoice)) != body.InvoiceHash)
                    errors.Add(Message("ERROR", "invalid-invoice-hash", "invoiceHash is not the hash of the invoice"));
                if (Uuid(invoice) != body.Uuid)
                    errors.Add(Message("ERROR", "invalid-uuid", "uuid does not match the invoice's cbc:UUID"));
            }
            else if (errors.Count == 0)
            {
                errors.Add(Message("ERROR", "invalid-invoice", "invoice is empty"));
            }
            // Passing these checks is enough for REPORTED in this stub, whereas ZATCA's gateway
            // also validates the XML against its schema and business rules and checks the
            // invoice's signature and QR, so an invoice reported here can still be rejected there.
            if (errors.Count > 0) return Answer(400, "NOT_REPORTED", "ERROR", [], errors);
            // As at ZATCA, the same invoice reported twice is a warning, not an error.
            return accepted.TryAdd(body.Uuid!, 0)
                ? Answer(200, "REPORTED", "PASS", [], [])
                : Answer(202, "REPORTED", "WARNING",
                    [Message("WARNING", "duplicate-invoice", "an invoice with this uuid was already reported")], []);
        });
        return app;
    }

    private static bool Authorized(string header, Dictionary<string, string> csids)
    {
        if (!header.StartsWith("Basic ", StringComparison.Ordinal)) return false;
        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header["Basic ".Length..])).Split(':', 2);
            return pair.Length == 2 && csids.TryGetValue(pair[0], out var secret) && secret == pair[1];
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static string? Uuid(byte[] invoice)
    {
        try
        {
            using var stream = new MemoryStream(invoice);
            return XDocument.Load(stream).Root?.Element(Cbc + "UUID")?.Value;
        }
        catch (XmlException)
        {
            return null;
        }
    }

    private static object Message(string type, string code, string message) =>
        new { type, code, category = "XSD_ZATCA_VALIDATIONS", message, status = type };

    private static IResult Answer(int status, string reporting, string validation,
        List<object> warnings, List<object> errors) => Results.Json(new
    {
        validationResults = new
        {
            infoMessages = Array.Empty<object>(),
            warningMessages = warnings,
            errorMessages = errors,
            status = validation,
        },
        reportingStatus = reporting,
    }, statusCode: status);

    private sealed record ReportingRequest(string? InvoiceHash, string? Uuid, string? Invoice);
}
