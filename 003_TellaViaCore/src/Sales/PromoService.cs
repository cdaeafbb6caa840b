using TellaVia.Core.Api;

namespace TellaVia.Core.Sales;

/// <summary>
/// The promotions on the sale being rung up: a coupon and loyalty points. The discount dialog
/// changes the wishes (the code, whether to use points); <see cref="PromoService"/> sets the amounts.
/// </summary>
public sealed class PromoState
{
    public string CouponCode { get; set; } = "";
    public bool CouponApplied { get; set; }
    public decimal CouponAmount { get; set; }
    public bool UseLoyalty { get; set; }
    /// <summary>What the redeemed points take off.</summary>
    public decimal LoyaltyRedeem { get; set; }
    public int LoyaltyPoints { get; set; }
}

/// <summary>Whether a promotion call went through; Error says why not, as shown.</summary>
public sealed record PromoResult(bool Ok, string? Error);

/// <summary>A customer's points and the fewest that may be redeemed.</summary>
public sealed record LoyaltyBalance(int Points, int MinRedeem);

/// <summary>Coupons and loyalty points, as the platform rules them.</summary>
public sealed class PromoService(AlvirelApi api)
{
    /// <summary>Applies a coupon to a sale of <paramref name="gross"/>; a refused one leaves the promotions as they were.</summary>
    public async Task<PromoResult> ApplyCouponAsync(PromoState promo, string code, decimal gross)
    {
        var result = await api.CheckCouponAsync(code, gross).ConfigureAwait(false);
        if (result.Data is not { } coupon) return new PromoResult(false, result.BestError);
        promo.CouponCode = coupon.Code;
        promo.CouponAmount = coupon.Amount;
        promo.CouponApplied = true;
        return new PromoResult(true, null);
    }

    /// <summary>
    /// Sets the amounts again for the sale as it now stands: the coupon is checked again (and
    /// dropped when it no longer holds), and points, when used, pay what the store's rule lets
    /// them after the coupon.
    /// </summary>
    public async Task<PromoResult> RefreshAsync(PromoState promo, decimal gross, long? customerId)
    {
        string? error = null;
        if (promo.CouponApplied && await ApplyCouponAsync(promo, promo.CouponCode, gross).ConfigureAwait(false) is { Ok: false } refused)
        {
            promo.CouponApplied = false;
            promo.CouponAmount = 0;
            error = refused.Error;
        }
        promo.LoyaltyPoints = 0;
        promo.LoyaltyRedeem = 0;
        if (!promo.UseLoyalty) return new PromoResult(error is null, error);

        var loyalty = customerId is { } id ? await api.LoyaltyAsync(id).ConfigureAwait(false) : null;
        if (loyalty?.Data is not { } rule || rule.Points < rule.MinRedeem || rule.PointValue <= 0)
        {
            promo.UseLoyalty = false;
            return new PromoResult(false, error ?? loyalty?.BestError);
        }
        var payable = Math.Max(0, gross - promo.CouponAmount) * rule.MaxShare;
        promo.LoyaltyPoints = (int)Math.Min(rule.Points, Math.Floor(payable / rule.PointValue));
        promo.LoyaltyRedeem = Math.Round(promo.LoyaltyPoints * rule.PointValue, 2);
        return new PromoResult(error is null, error);
    }

    /// <summary>The customer's points; null when the platform cannot say.</summary>
    public async Task<LoyaltyBalance?> BalanceAsync(long customerId) =>
        (await api.LoyaltyAsync(customerId).ConfigureAwait(false)).Data is { } rule
            ? new LoyaltyBalance(rule.Points, rule.MinRedeem)
            : null;
}
