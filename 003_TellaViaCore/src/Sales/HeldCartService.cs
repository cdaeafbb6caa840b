using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Data;
using TellaVia.Core.Data.Entities;

namespace TellaVia.Core.Sales;

/// <summary>A held cart as its list shows it; CreatedAt is local time.</summary>
public sealed record HeldCartInfo(long LocalId, string Label, int LineCount, DateTime CreatedAt, decimal Total);

/// <summary>Sales put aside on this till, each user's own.</summary>
public static class HeldCartService
{
    private sealed record Payload(List<CartLine> Lines, decimal Discount, CustomerHit? Customer, PromoState? Promo);

    /// <summary>Puts the cart aside under the customer's name, else its first item's.</summary>
    public static long Hold(Cart cart, long storeId, long userId)
    {
        if (cart.Lines.Count == 0) throw new InvalidOperationException("An empty cart is not held.");
        using var db = PosDatabase.Open();
        var held = new HeldCart
        {
            StoreId = storeId,
            UserId = userId,
            Label = cart.Customer?.Name is { Length: > 0 } name ? name : cart.Lines[0].Name,
            CreatedAt = DateTime.Now,
            Payload = JsonSerializer.Serialize(new Payload(cart.Lines.ToList(), cart.Discount, cart.Customer, cart.Promo)),
        };
        db.HeldCarts.Add(held);
        db.SaveChanges();
        return held.LocalId;
    }

    /// <summary>
    /// The user's held carts, newest first. A cart with a product the catalogue no longer has
    /// cannot be sold as it was: it is dropped, and <paramref name="dropped"/> counts those.
    /// </summary>
    public static IReadOnlyList<HeldCartInfo> List(long storeId, long userId, out int dropped)
    {
        using var db = PosDatabase.Open();
        var held = db.HeldCarts.Where(h => h.StoreId == storeId && h.UserId == userId)
            .OrderByDescending(h => h.CreatedAt).ThenByDescending(h => h.LocalId).ToList();
        var products = db.Products.AsNoTracking().Where(p => p.StoreId == storeId).Select(p => p.Id).ToHashSet();
        var stale = held.Where(h => Read(h).Lines.Any(l => l.ProductId is { } id && !products.Contains(id))).ToList();
        db.HeldCarts.RemoveRange(stale);
        db.SaveChanges();
        dropped = stale.Count;
        return held.Except(stale).Select(h =>
        {
            var cart = ToCart(Read(h));
            return new HeldCartInfo(h.LocalId, h.Label, cart.Lines.Count, h.CreatedAt, cart.Totals(0).Total);
        }).ToList();
    }

    /// <summary>Takes a held cart back; null when it is no longer held.</summary>
    public static Cart? Recall(long localId)
    {
        using var db = PosDatabase.Open();
        if (db.HeldCarts.Find(localId) is not { } held) return null;
        var cart = ToCart(Read(held));
        db.HeldCarts.Remove(held);
        db.SaveChanges();
        return cart;
    }

    public static void Delete(long localId)
    {
        using var db = PosDatabase.Open();
        db.HeldCarts.Where(h => h.LocalId == localId).ExecuteDelete();
    }

    private static Payload Read(HeldCart held) =>
        JsonSerializer.Deserialize<Payload>(held.Payload) ?? new Payload([], 0, null, null);

    /// <summary>The cart as it was held, with its promotions; their amounts are refreshed when it is recalled.</summary>
    private static Cart ToCart(Payload payload)
    {
        var cart = new Cart { Discount = payload.Discount, Customer = payload.Customer, Promo = payload.Promo ?? new PromoState() };
        foreach (var line in payload.Lines) cart.Restore(line);
        return cart;
    }
}
