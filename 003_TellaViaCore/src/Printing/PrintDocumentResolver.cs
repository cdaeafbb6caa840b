using System.Text.Json;
using System.Text.Json.Serialization;
using TellaVia.Core.Sales;

namespace TellaVia.Core.Printing;

/// <summary>A print document with where it came from and the invoice it prints.</summary>
public sealed class InvoicePrintEnvelope
{
    /// <summary>"platform", or "local" for a document built on this device.</summary>
    public string Source { get; set; } = "";
    public int TemplateType { get; set; }
    public string Family { get; set; } = "";
    public JsonElement Document { get; set; }
    public PrintInvoiceHeader Invoice { get; set; } = new();
    /// <summary>Served from the cache because the platform could not give a fresh one; never cached itself.</summary>
    [JsonIgnore] public bool UsingCachedSettings { get; set; }
}

/// <summary>Which print document an invoice prints with: the platform's, else the cached one, else one built here.</summary>
public static class PrintDocumentResolver
{
    /// <summary>
    /// Tries <paramref name="fetch"/> first; null from it, or a network failure, falls back to the
    /// cached document of the same invoice (marked as cached settings when the invoice is synced,
    /// <paramref name="serverKey"/> set), then to <paramref name="buildLocal"/>. An
    /// <see cref="InvalidDataException"/> from fetch, such as an unconfirmed sale, is not a
    /// fallback: it ends the resolution.
    /// </summary>
    /// <param name="localNumber">The number of a sale saved here: a cached document of another number is not it.</param>
    /// <exception cref="InvalidDataException">Nothing resolved; the message is <paramref name="error"/>'s, read last.</exception>
    public static async Task<InvoicePrintEnvelope> ResolveAsync(Func<Task<InvoicePrintEnvelope?>> fetch,
        InvoicePrintEnvelope? cached, Func<InvoicePrintEnvelope>? buildLocal, Func<string> error,
        string? localNumber, string? serverKey)
    {
        InvoicePrintEnvelope? fetched = null;
        try
        {
            fetched = await fetch();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Offline: the cache or a local build serves instead.
        }
        if (fetched is not null) return fetched;
        if (cached is not null && (localNumber is null || cached.Invoice.Number == localNumber))
        {
            cached.UsingCachedSettings = serverKey is not null;
            return cached;
        }
        return buildLocal?.Invoke() ?? throw new InvalidDataException(error());
    }
}
