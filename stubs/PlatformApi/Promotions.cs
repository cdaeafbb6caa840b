// Part of the stand-in for the maker's platform (see Program.cs): coupons and loyalty points.
using System.Globalization;
using System.Text.Json.Nodes;
using static TellaVia.Stubs.PlatformApi.Platform;

namespace TellaVia.Stubs.PlatformApi;

/// <summary>Coupons checked against their rules, and customers' loyalty points with the store's rule.</summary>
internal static class Promotions
{
    public static void Map(WebApplication app, JsonObject data, Lock gate, Func<HttpRequest, JsonObject?> caller)
    {
        app.MapPost("/coupons/check", (JsonObject body, HttpRequest request) =>
        {
            if (caller(request) is not { } user) return Error(401, "Sign in again.");
            var code = ((string?)body["code"])?.Trim() ?? "";
            var amount = (decimal?)body["amount"] ?? 0;
            lock (gate)
            {
                var coupon = Rows(data, "coupons").FirstOrDefault(c => (long)c["storeId"]! == (long)user["storeId"]!
                    && string.Equals((string?)c["code"], code, StringComparison.OrdinalIgnoreCase));
                if (coupon is null) return Error(404, "This coupon does not exist.");
                if (DateOnly.Parse((string)coupon["expires"]!, CultureInfo.InvariantCulture) < DateOnly.FromDateTime(DateTime.UtcNow))
                    return Error(410, "This coupon has expired.");
                var minimum = (decimal?)coupon["minAmount"] ?? 0;
                if (amount < minimum)
                    return Error(422, "This coupon needs a sale of at least " + minimum.ToString("0.00", CultureInfo.InvariantCulture) + ".");
                // A percentage is capped by the coupon's maximum; no coupon takes off more than the sale.
                var off = coupon["percent"] is JsonValue percent
                    ? Math.Min(Math.Round(amount * (decimal)percent / 100, 2), (decimal?)coupon["maxAmount"] ?? decimal.MaxValue)
                    : (decimal?)coupon["amount"] ?? 0;
                return Results.Json(new JsonObject { ["code"] = (string?)coupon["code"], ["amount"] = Math.Min(off, amount) });
            }
        });

        app.MapGet("/customers/{id:long}/loyalty", (long id, HttpRequest request) =>
        {
            if (caller(request) is not { } user) return Error(401, "Sign in again.");
            lock (gate)
            {
                var customer = Rows(data, "customers").FirstOrDefault(c => (long)c["id"]! == id && (long)c["storeId"]! == (long)user["storeId"]!);
                if (customer is null) return Error(404, "No such customer.");
                var rule = Rule(data, (long)user["storeId"]!);
                return Results.Json(new JsonObject
                {
                    ["points"] = (int?)customer["points"] ?? 0,
                    ["minRedeem"] = rule["minRedeem"]?.DeepClone(),
                    ["pointValue"] = rule["pointValue"]?.DeepClone(),
                    ["maxShare"] = rule["maxShare"]?.DeepClone(),
                });
            }
        });
    }

    /// <summary>An uploaded sale spends the points it redeemed and earns the customer points on what was paid.</summary>
    public static void Settle(JsonObject data, JsonObject invoice)
    {
        if ((long?)invoice["customerId"] is not { } id) return;
        var customer = Rows(data, "customers").FirstOrDefault(c => (long)c["id"]! == id);
        if (customer is null) return;
        var earned = (int)Math.Floor(((decimal?)invoice["total"] ?? 0) * ((decimal?)Rule(data, (long)customer["storeId"]!)["pointsPerRiyal"] ?? 0));
        customer["points"] = ((int?)customer["points"] ?? 0) - ((int?)invoice["loyaltyPoints"] ?? 0) + earned;
    }

    private static JsonObject Rule(JsonObject data, long storeId) => Rows(data, "loyalty").First(r => (long)r["storeId"]! == storeId);
}
