using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Api;
using TellaVia.Core.Data;
using TellaVia.Core.Media;

namespace TellaVia.Core.Sync;

/// <summary>Whether a group synced, and the failure to show when it did not.</summary>
public sealed record SyncResult(bool Ok, string? Message);

/// <summary>
/// Brings the platform's data for the device's branch into the local database, one group at a
/// time: 1 the store, its branches, users, template settings, printers and kitchen settings; 2
/// the catalogue and its pictures; 3 the customers. A group replaces what the device held for
/// it, in one transaction, so a failed sync leaves the last good copy.
/// </summary>
public sealed class SyncService(AlvirelApi api)
{
    public async Task<SyncResult> SyncGroupAsync(int group, long storeId, long branchId)
    {
        var failure = group switch
        {
            1 => await StoreAsync(storeId, branchId).ConfigureAwait(false),
            2 => await CatalogueAsync(storeId, branchId).ConfigureAwait(false),
            3 => await CustomersAsync(storeId, branchId).ConfigureAwait(false),
            _ => throw new ArgumentOutOfRangeException(nameof(group), group, "Groups are 1 to 3."),
        };
        if (failure is not null) return new SyncResult(false, failure);
        using var db = PosDatabase.Open();
        db.SetSetting(Key(group, storeId, branchId), DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        db.SaveChanges();
        return new SyncResult(true, null);
    }

    /// <summary>When the group last synced for that branch, in UTC; null when it never did. Asks no server.</summary>
    public static DateTime? LastSyncedAt(int group, long storeId, long branchId)
    {
        using var db = PosDatabase.Open();
        return DateTime.TryParse(db.Setting(Key(group, storeId, branchId)), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var at) ? at : null;
    }

    private static string Key(int group, long storeId, long branchId) =>
        string.Create(CultureInfo.InvariantCulture, $"sync.{group}.{storeId}.{branchId}");

    private async Task<string?> StoreAsync(long storeId, long branchId)
    {
        var result = await api.SyncAsync<StoreGroup>(1, branchId).ConfigureAwait(false);
        if (result.Data is not { } data) return Failure(result);
        using var db = PosDatabase.Open();
        using var transaction = db.Database.BeginTransaction();
        db.Stores.Where(s => s.StoreId == storeId).ExecuteDelete();
        db.Branches.Where(b => b.StoreId == storeId).ExecuteDelete();
        db.TemplateInvoices.Where(t => t.StoreId == storeId).ExecuteDelete();
        db.Printers.ExecuteDelete();
        db.Stores.Add(data.Store);
        db.Branches.AddRange(data.Branches);
        db.TemplateInvoices.AddRange(data.Templates);
        db.Printers.AddRange(data.Printers);
        // Users are updated in place: a user's token and PIN are this device's own.
        foreach (var user in data.Users)
        {
            var local = db.PosUsers.Find(user.Id);
            if (local is null) db.PosUsers.Add(local = new() { Id = user.Id });
            local.StoreId = user.StoreId;
            local.Name = user.Name;
        }
        if (data.Kitchen.ValueKind == JsonValueKind.Object)
            db.SetSetting(Printing.KitchenSettings.PlatformKey, data.Kitchen.GetRawText());
        db.SaveChanges();
        transaction.Commit();
        return null;
    }

    private async Task<string?> CatalogueAsync(long storeId, long branchId)
    {
        var result = await api.SyncAsync<CatalogueGroup>(2, branchId).ConfigureAwait(false);
        if (result.Data is not { } data) return Failure(result);
        using (var db = PosDatabase.Open())
        using (var transaction = db.Database.BeginTransaction())
        {
            db.ProductUnits.Where(u => db.Products.Any(p => p.Id == u.ProductId && p.StoreId == storeId)).ExecuteDelete();
            db.Products.Where(p => p.StoreId == storeId).ExecuteDelete();
            db.Categories.Where(c => c.StoreId == storeId).ExecuteDelete();
            db.Categories.AddRange(data.Categories);
            db.Products.AddRange(data.Products);
            db.ProductUnits.AddRange(data.Units);
            db.SaveChanges();
            transaction.Commit();
        }
        // Pictures already cached are kept; one that fails to download is tried again next time.
        Directory.CreateDirectory(ImageCache.Folder(storeId));
        foreach (var image in data.Products.Select(p => p.Image).OfType<string>().Distinct())
        {
            if (ImageCache.PathFor(storeId, image) is not null) continue;
            try
            {
                var bytes = await api.DownloadAsync("images/" + Uri.EscapeDataString(Path.GetFileName(image)),
                    TimeSpan.FromSeconds(15)).ConfigureAwait(false);
                if (bytes is { Length: > 0 })
                    await File.WriteAllBytesAsync(Path.Combine(ImageCache.Folder(storeId), Path.GetFileName(image)), bytes)
                        .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // The product shows its initial until a later sync brings the picture.
            }
        }
        return null;
    }

    private async Task<string?> CustomersAsync(long storeId, long branchId)
    {
        var result = await api.SyncAsync<CustomerGroup>(3, branchId).ConfigureAwait(false);
        if (result.Data is not { } data) return Failure(result);
        using var db = PosDatabase.Open();
        using var transaction = db.Database.BeginTransaction();
        db.Customers.Where(c => c.StoreId == storeId).ExecuteDelete();
        db.Customers.AddRange(data.Customers);
        db.SaveChanges();
        transaction.Commit();
        return null;
    }

    private static string Failure<T>(ApiResult<T> result) =>
        result.BestError.Length > 0 ? result.BestError : "HTTP " + result.HttpStatus.ToString(CultureInfo.InvariantCulture);
}
