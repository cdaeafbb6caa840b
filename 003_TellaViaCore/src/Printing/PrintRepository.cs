using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TellaVia.Core.Data;
using TellaVia.Core.Sales;

namespace TellaVia.Core.Printing;

/// <summary>How a user prints invoices on this till: template, language, paper, printer, copies and behaviour.</summary>
/// <param name="ShowSuccess">Show the result window after a sale (off is "print directly").</param>
/// <param name="AutoPrint">Print after each sale without asking.</param>
public sealed record PrintPreferences(int TemplateType, string Language, int WidthMm, long PrinterId, int Copies,
    bool ShowSuccess, bool AutoPrint);

/// <summary>A print job as the job log keeps it, the attempt first and its result over it.</summary>
public sealed record PrintJob(string JobId, string InvoiceKey, int TemplateType, string Language, long PrinterId,
    int Copies, bool Ok, string? Error, string Status, DateTime At);

/// <summary>
/// Files in the data folder for one store, branch and user: the print-document cache, the job
/// log and the user's print preferences. Writes can fail with IO errors, which callers handle.
/// </summary>
public sealed class PrintRepository(long storeId, long branchId, long userId)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly object Gate = new();

    private string Folder => Path.Combine(PosDatabase.Directory, "print",
        string.Create(CultureInfo.InvariantCulture, $"{storeId}-{branchId}"));

    public InvoicePrintEnvelope? Load(string invoiceKey, int type, string language, int width)
    {
        var file = DocumentFile(invoiceKey, type, language, width);
        return File.Exists(file) ? JsonSerializer.Deserialize<InvoicePrintEnvelope>(File.ReadAllText(file), Json) : null;
    }

    public void Save(string invoiceKey, int type, string language, int width, InvoicePrintEnvelope document) =>
        Write(DocumentFile(invoiceKey, type, language, width), document);

    /// <summary>
    /// The platform's invoices the cache holds a document for, once each; a document the till
    /// built itself has no id, and the platform would not know it.
    /// </summary>
    public IEnumerable<PrintInvoiceHeader> CachedInvoices()
    {
        var folder = Path.Combine(Folder, "documents");
        if (!Directory.Exists(folder)) return [];
        return Directory.EnumerateFiles(folder, "*.json")
            .Select(f => JsonSerializer.Deserialize<InvoicePrintEnvelope>(File.ReadAllText(f), Json)?.Invoice)
            .OfType<PrintInvoiceHeader>()
            .Where(h => h.Id > 0)
            .DistinctBy(h => h.Id)
            .ToList();
    }

    /// <summary>
    /// Logs a job under its id: an attempt is recorded before it happens and its result replaces
    /// it, so a job that dies half way still leaves its trace. The status is the result's unless given.
    /// </summary>
    public void RecordJob(string jobId, string invoiceKey, int templateType, string language, long printerId,
        int copies, bool ok, string? error, string? status = null)
    {
        lock (Gate)
        {
            var jobs = Jobs().Where(j => j.JobId != jobId).ToList();
            jobs.Add(new PrintJob(jobId, invoiceKey, templateType, language, printerId, copies, ok, error,
                status ?? (ok ? "printed" : "failed"), DateTime.UtcNow));
            Write(Path.Combine(Folder, "jobs.json"), jobs);
        }
    }

    /// <summary>The job log, oldest first.</summary>
    public IReadOnlyList<PrintJob> Jobs()
    {
        var file = Path.Combine(Folder, "jobs.json");
        return File.Exists(file) ? JsonSerializer.Deserialize<List<PrintJob>>(File.ReadAllText(file), Json) ?? [] : [];
    }

    /// <summary>The user's preferences; a user who saved none gets receipts on 80 mm, one copy, with the result window.</summary>
    public PrintPreferences Preferences()
    {
        var file = PreferencesFile;
        return File.Exists(file) && JsonSerializer.Deserialize<PrintPreferences>(File.ReadAllText(file), Json) is { } saved
            ? saved
            : new PrintPreferences(1, "", 80, 0, 1, true, false);
    }

    public void SavePreferences(PrintPreferences preferences) => Write(PreferencesFile, preferences);

    private string PreferencesFile =>
        Path.Combine(Folder, string.Create(CultureInfo.InvariantCulture, $"preferences-{userId}.json"));

    /// <summary>One file per invoice, template, language and width; the key is hashed, so any key makes a file name.</summary>
    private string DocumentFile(string invoiceKey, int type, string language, int width) =>
        Path.Combine(Folder, "documents", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Create(CultureInfo.InvariantCulture, $"{invoiceKey}|{type}|{language}|{width}"))))[..32] + ".json");

    private static void Write<T>(string file, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(value, Json));
    }
}
