using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace TellaVia.Core.Zatca.Api;

/// <summary>How ZATCA answered one reporting call.</summary>
public enum ReportingOutcome
{
    /// <summary>200, or 202 with warnings.</summary>
    Reported,
    /// <summary>400 NOT_REPORTED: the invoice itself is at fault and sending it again will not help.</summary>
    Rejected,
    /// <summary>401: the binding's CSID or secret was refused.</summary>
    Unauthorized,
    /// <summary>429, 5xx or no answer: worth trying again later.</summary>
    Transient,
}

/// <summary>The outcome, the HTTP status (0 without one) and ZATCA's warning or error messages.</summary>
public sealed record ReportingResult(ReportingOutcome Outcome, int HttpStatus, IReadOnlyList<string> Messages);

/// <summary>ZATCA's reporting API for simplified invoices.</summary>
public sealed class ZatcaApiClient(ZatcaEnvironment environment) : IDisposable
{
    private readonly HttpClient _http = new() { BaseAddress = environment.Gateway, Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Reports one signed invoice with the binding's production CSID and secret.</summary>
    public async Task<ReportingResult> ReportAsync(string csid, string secret, string invoiceHash,
        string uuid, string signedXml)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "invoices/reporting/single")
        {
            Content = JsonContent.Create(new
            {
                invoiceHash,
                uuid,
                invoice = Convert.ToBase64String(Encoding.UTF8.GetBytes(signedXml)),
            }),
        };
        request.Headers.Add("Accept-Version", "V2");
        request.Headers.Add("Accept-Language", "en");
        // 0: a simplified invoice is reported, not cleared.
        request.Headers.Add("Clearance-Status", "0");
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(csid + ":" + secret)));
        try
        {
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return response.StatusCode switch
            {
                HttpStatusCode.OK => new(ReportingOutcome.Reported, status, []),
                HttpStatusCode.Accepted => new(ReportingOutcome.Reported, status, Messages(body, "warningMessages")),
                HttpStatusCode.BadRequest => new(ReportingOutcome.Rejected, status, Messages(body, "errorMessages")),
                HttpStatusCode.Unauthorized => new(ReportingOutcome.Unauthorized, status, ["HTTP 401"]),
                _ => new(ReportingOutcome.Transient, status, ["HTTP " + status]),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new(ReportingOutcome.Transient, 0, [ex.Message]);
        }
    }

    /// <summary>The messages of one list under validationResults; a body that is not ZATCA's JSON gives none.</summary>
    private static List<string> Messages(string body, string list)
    {
        try
        {
            using var json = JsonDocument.Parse(body);
            return json.RootElement.TryGetProperty("validationResults", out var results)
                && results.TryGetProperty(list, out var messages) && messages.ValueKind == JsonValueKind.Array
                ? messages.EnumerateArray()
                    .Select(m => m.TryGetProperty("code", out var code) && m.TryGetProperty("message", out var text)
                        ? code.GetString() + ": " + text.GetString()
                        : m.ToString())
                    .ToList()
                : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public void Dispose() => _http.Dispose();
}
