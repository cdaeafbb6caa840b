using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Data;

namespace TellaVia.Core.Printing;

/// <summary>A kitchen section: the product categories whose lines print on its printer. Id 0 is not saved yet.</summary>
public sealed record KitchenSection(long Id, string Name, long PrinterId, IReadOnlyList<long> CategoryIds);

/// <summary>One line of a kitchen ticket.</summary>
public sealed record KitchenTicketLine(string Name, decimal Quantity, string? Note);

/// <summary>What one section's printer (or the default one, for lines no section takes) prints for an invoice.</summary>
public sealed record KitchenTicket(string? Section, long PrinterId, string Number, int? OrderNumber, string? OrderType,
    DateTime At, IReadOnlyList<KitchenTicketLine> Lines);

/// <summary>
/// Kitchen printing on this till: whether it is on, the tickets' language and the sections. A
/// sync brings the platform's settings; sections edited on the till win over them.
/// </summary>
public sealed class KitchenSettings
{
    private const string DeviceKey = "kitchen";
    internal const string PlatformKey = "kitchen.platform";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public bool Enabled { get; init; }
    /// <summary>"ar" or "en"; anything else prints in the invoice's language.</summary>
    public string? Language { get; init; }
    public IReadOnlyList<KitchenSection> Sections { get; init; } = [];

    public static KitchenSettings Current()
    {
        using var db = PosDatabase.Open();
        var json = db.Setting(DeviceKey) ?? db.Setting(PlatformKey);
        return json is null ? new KitchenSettings() : JsonSerializer.Deserialize<KitchenSettings>(json, Json) ?? new KitchenSettings();
    }

    public static void Save(KitchenSettings settings)
    {
        using var db = PosDatabase.Open();
        db.SetSetting(DeviceKey, JsonSerializer.Serialize(settings, Json));
        db.SaveChanges();
    }

    public string LanguageOr(string fallback) => Language is "ar" or "en" ? Language : fallback;
}

/// <summary>Routing an invoice's lines to the kitchen.</summary>
public static class KitchenTickets
{
    /// <summary>
    /// One ticket per section that takes a line of the invoice, in the sections' order, then one
    /// for the default printer with the lines no section takes; with no default printer (0)
    /// those lines print nowhere. None when nothing is routed.
    /// </summary>
    public static IReadOnlyList<KitchenTicket> ForInvoice(string localUuid, long defaultPrinterId, bool english)
    {
        using var db = PosDatabase.Open();
        var invoice = db.Invoices.AsNoTracking().FirstOrDefault(i => i.LocalUuid == localUuid);
        if (invoice is null) return [];
        var items = db.InvoiceItems.AsNoTracking().Where(i => i.InvoiceUuid == localUuid).OrderBy(i => i.Id).ToList();
        var productIds = items.Select(i => i.ProductId).OfType<long>().ToList();
        var categories = db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
            .ToDictionary(p => p.Id, p => p.CategoryId);
        var sections = KitchenSettings.Current().Sections;

        KitchenSection? SectionOf(long? productId) =>
            productId is { } id && categories.GetValueOrDefault(id) is { } category
                ? sections.FirstOrDefault(s => s.CategoryIds.Contains(category))
                : null;
        KitchenTicket Ticket(string? section, long printerId, IEnumerable<Data.Entities.InvoiceItem> lines) =>
            new(section, printerId, invoice.Number, invoice.OrderNumber, invoice.OrderType, invoice.IssuedAt.ToLocalTime(),
                lines.Select(l => new KitchenTicketLine(english && !string.IsNullOrWhiteSpace(l.NameEn) ? l.NameEn : l.Name,
                    l.Quantity, l.Note)).ToList());

        var tickets = sections
            .Select(s => (Section: s, Lines: items.Where(i => SectionOf(i.ProductId) == s).ToList()))
            .Where(t => t.Lines.Count > 0)
            .Select(t => Ticket(t.Section.Name, t.Section.PrinterId, t.Lines))
            .ToList();
        var rest = items.Where(i => SectionOf(i.ProductId) is null).ToList();
        if (rest.Count > 0 && defaultPrinterId > 0) tickets.Add(Ticket(null, defaultPrinterId, rest));
        return tickets;
    }
}
