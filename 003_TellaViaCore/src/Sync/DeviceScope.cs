using System.Globalization;
using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;

namespace TellaVia.Core.Sync;

/// <summary>The store and branch this device serves; a sign-in through the platform binds them.</summary>
public static class DeviceScope
{
    private const string StoreKey = "scope.store";
    private const string BranchKey = "scope.branch";

    /// <summary>The device's store and branch; 0 for either one that is not bound yet.</summary>
    public static (long StoreId, long BranchId) Resolve()
    {
        using var db = PosDatabase.Open();
        return (Id(db.Setting(StoreKey)), Id(db.Setting(BranchKey)));
    }

    /// <summary>The device's store as last synced, or null.</summary>
    public static Store? ActiveStore()
    {
        var (storeId, _) = Resolve();
        using var db = PosDatabase.Open();
        return db.Stores.AsNoTracking().FirstOrDefault(s => s.StoreId == storeId);
    }

    internal static void Bind(PosDbContext db, long storeId, long branchId)
    {
        db.SetSetting(StoreKey, storeId.ToString(CultureInfo.InvariantCulture));
        db.SetSetting(BranchKey, branchId.ToString(CultureInfo.InvariantCulture));
    }

    private static long Id(string? value) =>
        long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;
}
