using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TellaVia.Core.Api;

/// <summary>
/// The platform's HTTP+JSON API. Every call answers with an <see cref="ApiResult{T}"/>; a
/// platform that cannot be reached is an answer too (status 0), not an exception.
/// </summary>
public sealed class AlvirelApi : IDisposable
{
    /// <summary>The platform's address; TELLAVIA_PLATFORM_URL points the till at another, such as a stand-in.</summary>
    public static string BaseUrl { get; } =
        Environment.GetEnvironmentVariable("TELLAVIA_PLATFORM_URL") is { Length: > 0 } url
            ? url.TrimEnd('/')
            : "https://platform.example/api";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http = new() { BaseAddress = new Uri(BaseUrl + "/"), Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The signed-in user's API token; calls without one can only sign in.</summary>
    public string? Token { get; init; }

    public Task<ApiResult<SignIn>> SignInAsync(string email, string password, string device) =>
        SendAsync<SignIn>(HttpMethod.Post, "auth/login", new { email, password, device });

    /// <summary>One sync group's data for a branch of the token's store.</summary>
    public Task<ApiResult<T>> SyncAsync<T>(int group, long branchId) =>
        SendAsync<T>(HttpMethod.Get, string.Create(CultureInfo.InvariantCulture, $"sync/{group}?branchId={branchId}"));

    public Task<ApiResult<Data.Entities.Customer>> CreateCustomerAsync(string name, string phone) =>
        SendAsync<Data.Entities.Customer>(HttpMethod.Post, "customers", new { name, phone });

    /// <summary>The platform's print document (schema version 1) of an invoice it holds, in a template, language and width.</summary>
    public Task<ApiResult<Printing.InvoicePrintEnvelope>> PrintDocumentAsync(string invoiceKey, int type, string language, int width) =>
        SendAsync<Printing.InvoicePrintEnvelope>(HttpMethod.Get, Printout(invoiceKey, "print", type, language, width));

    /// <summary>The platform's PDF of an invoice it holds.</summary>
    public async Task<ApiResult<byte[]>> PrintPdfAsync(string invoiceKey, int type, string language, int width)
    {
        using var request = Request(HttpMethod.Get, Printout(invoiceKey, "pdf", type, language, width));
        try
        {
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? new ApiResult<byte[]> { Ok = true, HttpStatus = (int)response.StatusCode,
                    Data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false) }
                : new ApiResult<byte[]> { HttpStatus = (int)response.StatusCode, BestError = await ErrorOf(response).ConfigureAwait(false) };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ApiResult<byte[]> { BestError = ex.Message };
        }
    }

    /// <summary>Asks the platform to e-mail an invoice it holds.</summary>
    public Task<ApiResult<JsonElement>> PrintEmailAsync(string invoiceKey, int type, string language, int width, string email) =>
        SendAsync<JsonElement>(HttpMethod.Post, Printout(invoiceKey, "email", type, language, width), new { email });

    /// <summary>Uploads an invoice issued on this device; the platform answers with its key and number.</summary>
    public Task<ApiResult<PlatformInvoice>> UploadInvoiceAsync(object invoice) =>
        SendAsync<PlatformInvoice>(HttpMethod.Post, "invoices", invoice);

    /// <summary>Checks a coupon against a sale amount.</summary>
    public Task<ApiResult<PlatformCoupon>> CheckCouponAsync(string code, decimal amount) =>
        SendAsync<PlatformCoupon>(HttpMethod.Post, "coupons/check", new { code, amount });

    /// <summary>A customer's loyalty points and the redemption rule.</summary>
    public Task<ApiResult<PlatformLoyalty>> LoyaltyAsync(long customerId) =>
        SendAsync<PlatformLoyalty>(HttpMethod.Get, string.Create(CultureInfo.InvariantCulture, $"customers/{customerId}/loyalty"));

    /// <summary>Opens a shift for the token's user, or names the one the platform already holds open for them.</summary>
    public Task<ApiResult<PlatformShift>> OpenShiftAsync(long branchId, decimal startAmount) =>
        SendAsync<PlatformShift>(HttpMethod.Post, "shifts/open", new { branchId, startAmount });

    /// <summary>Hands the platform a closed shift: it closes the one it holds open, or records it anew.</summary>
    public Task<ApiResult<PlatformShift>> UploadShiftAsync(object closedShift) =>
        SendAsync<PlatformShift>(HttpMethod.Post, "shifts/close", closedShift);

    /// <summary>
    /// A file from the platform (a picture); null when it answers without one. Fails only with
    /// <see cref="TaskCanceledException"/> (the timeout) or <see cref="HttpRequestException"/>.
    /// </summary>
    public async Task<byte[]?> DownloadAsync(string url, TimeSpan timeout)
    {
        using var cancel = new CancellationTokenSource(timeout);
        using var request = Request(HttpMethod.Get, url);
        using var response = await _http.SendAsync(request, cancel.Token).ConfigureAwait(false);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadAsByteArrayAsync(cancel.Token).ConfigureAwait(false)
            : null;
    }

    private static string Printout(string invoiceKey, string what, int type, string language, int width) =>
        string.Create(CultureInfo.InvariantCulture,
            $"invoices/{Uri.EscapeDataString(invoiceKey)}/{what}?type={type}&lang={Uri.EscapeDataString(language)}&width={width}");

    private async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        using var request = Request(method, path);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        try
        {
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
                return new ApiResult<T> { HttpStatus = status, BestError = await ErrorOf(response).ConfigureAwait(false) };
            var data = await response.Content.ReadFromJsonAsync<T>(Json).ConfigureAwait(false);
            return new ApiResult<T> { Ok = true, Data = data, HttpStatus = status };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new ApiResult<T> { BestError = ex.Message };
        }
    }

    private HttpRequestMessage Request(HttpMethod method, string url)
    {
        var request = new HttpRequestMessage(method, url);
        if (Token is { Length: > 0 }) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        return request;
    }

    /// <summary>The "error" the platform put in its answer, else the status.</summary>
    private static async Task<string> ErrorOf(HttpResponseMessage response)
    {
        try
        {
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("error", out var error) && error.GetString() is { Length: > 0 } text)
                return text;
        }
        catch (JsonException)
        {
            // Not the platform's JSON: the status says enough.
        }
        return $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
    }

    public void Dispose() => _http.Dispose();
}
