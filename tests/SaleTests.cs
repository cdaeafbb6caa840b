using TellaVia.Core.Api;
using TellaVia.Core.Auth;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Sales;

namespace TellaVia.Tests;

public sealed class SaleTests
{
    [Fact]
    public void A_held_cart_comes_back_as_it_was_and_one_whose_product_is_gone_is_dropped()
    {
        using var db = TestData.Fresh();
        // Both products must exist, because listing held carts drops any cart whose product has
        // since been removed, which the end of this test relies on.
        db.Products.AddRange(new Product { Id = 100, StoreId = 1, Name = "قهوة" }, new Product { Id = 101, StoreId = 1, Name = "شاي" });
        db.SaveChanges();
        // The held total comes from the lines less the discount and coupon: 2 × 12 plus the manual
        // 10 is 34, and taking off 2 and 5 leaves 27.
        var cart = new Cart { Discount = 2, Customer = new CustomerHit { Id = 500, Name = "محمد", Phone = "0551234567" } };
        cart.Promo.CouponCode = "WELCOME5";
        cart.Promo.CouponAmount = 5;
        cart.Promo.CouponApplied = true;
        cart.AddProduct(100, "قهوة", "Coffee", 12, taxable: true, quantity: 2);
        cart.SetNote(cart.Lines[0].Key, "no sugar");
        cart.AddManual("خدمة", 10, 1, taxable: false);
        var tea = new Cart();
        tea.AddProduct(101, "شاي", null, 9.5m, taxable: true);

        // Hold returns the held cart's id. The list is keyed by the second and third arguments, so
        // the copy held under 8 never shows in the list for 7.
        var kept = HeldCartService.Hold(cart, 1, 7);
        HeldCartService.Hold(tea, 1, 7);
        HeldCartService.Hold(tea, 1, 8);
        // Newest first: the tea cart, held later, comes before the first cart. A cart with a
        // customer is labelled with the customer's name, and one without is labelled with its
        // product.
        Assert.Equal(["شاي", "محمد"], HeldCartService.List(1, 7, out var none).Select(h => h.Label));
        Assert.Equal(0, none);
        var info = HeldCartService.List(1, 7, out _)[1];
        Assert.Equal((kept, "محمد", 2, 27m), (info.LocalId, info.Label, info.LineCount, info.Total));

        // Recall returns the cart with its lines, note, discount, customer and coupon, and removes
        // it, so a second recall of the same id gives null.
        var recalled = HeldCartService.Recall(kept)!;
        Assert.Equal(cart.Lines, recalled.Lines);
        Assert.Equal((2m, 500L), (recalled.Discount, recalled.Customer!.Id));
        Assert.Equal(("WELCOME5", 5m, true), (recalled.Promo.CouponCode, recalled.Promo.CouponAmount, recalled.Promo.CouponApplied));
        Assert.Null(HeldCartService.Recall(kept));

        // Removing product 101 leaves the tea cart invalid, so List drops it and reports the count
        // through its out parameter.
        db.Products.Remove(db.Products.Find(101L)!);
        db.SaveChanges();
        Assert.Empty(HeldCartService.List(1, 7, out var dropped));
        Assert.Equal(1, dropped);
        HeldCartService.Delete(HeldCartService.Hold(recalled, 1, 7));
        Assert.Empty(HeldCartService.List(1, 7, out _));
    }

    [Fact]
    public async Task Coupons_are_taken_by_the_platforms_rules_and_refused_with_its_reason()
    {
        await using var platform = await Stub.PlatformAsync();
        TestData.Fresh().Dispose();
        await PlatformTests.SignInAsync();
        using var api = new AlvirelApi { Token = Session.Current()!.ApiToken };
        var promo = new PromoState();
        var service = new PromoService(api);

        // The code matches regardless of case and is stored upper-cased. A sale of 37 meets the
        // coupon's minimum of 30.
        Assert.True((await service.ApplyCouponAsync(promo, "rayhan10", 37)).Ok);
        Assert.Equal(("RAYHAN10", true), (promo.CouponCode, promo.CouponApplied));
        // The sale shrank below the coupon's minimum: a refresh drops it and says why.
        var refreshed = await service.RefreshAsync(promo, 12, null);
        Assert.Equal((false, "This coupon needs a sale of at least 30.00.", false, 0m),
            (refreshed.Ok, refreshed.Error, promo.CouponApplied, promo.CouponAmount));

        // A refused coupon returns the platform's reason and leaves the state unapplied.
        Assert.Equal(new PromoResult(false, "This coupon has expired."), await service.ApplyCouponAsync(promo, "RAMADAN24", 100));
        Assert.False(promo.CouponApplied);

        var cart = new Cart();
        cart.AddProduct(100, "قهوة", null, 12, taxable: true);
        Assert.True((await service.ApplyCouponAsync(cart.Promo, "WELCOME5", 12)).Ok);
        // The coupon of 5 comes off the 12, leaving 7. The tax of 0.91 is 7 × 15 / 115 rounded,
        // which is consistent with tax-inclusive prices at the rate passed to Totals.
        Assert.Equal(new CartTotals(12, 5, 0.91m, 7), cart.Totals(15));
    }

    [Fact]
    public async Task Loyalty_points_are_redeemed_only_above_the_minimum_and_within_the_rules_share()
    {
        await using var platform = await Stub.PlatformAsync();
        TestData.Fresh().Dispose();
        await PlatformTests.SignInAsync();
        using var api = new AlvirelApi { Token = Session.Current()!.ApiToken };
        var service = new PromoService(api);

        // Customer 500 holds 120 points against a minimum of 100. An unknown customer gives null.
        Assert.Equal(new LoyaltyBalance(120, 100), await service.BalanceAsync(500));
        Assert.Null(await service.BalanceAsync(999));

        // Points pay at most half the sale: 4 of 8.00 at 0.05 a point is 80 of the 120 points.
        var promo = new PromoState { UseLoyalty = true };
        Assert.True((await service.RefreshAsync(promo, 8, 500)).Ok);
        Assert.Equal((80, 4m), (promo.LoyaltyPoints, promo.LoyaltyRedeem));
        // On a sale of 100 the half share is 50, which is more than the 120 points are worth, so
        // all 120 points go for 6.00.
        Assert.True((await service.RefreshAsync(promo, 100, 500)).Ok);
        Assert.Equal((120, 6m), (promo.LoyaltyPoints, promo.LoyaltyRedeem));

        // Below the minimum the points are not used.
        var poor = new PromoState { UseLoyalty = true };
        // Customer 501 is under the minimum, so the refresh fails and turns loyalty off with
        // nothing redeemed.
        Assert.False((await service.RefreshAsync(poor, 100, 501)).Ok);
        Assert.Equal((false, 0, 0m), (poor.UseLoyalty, poor.LoyaltyPoints, poor.LoyaltyRedeem));
    }
}
