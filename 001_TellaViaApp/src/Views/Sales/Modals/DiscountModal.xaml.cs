/*
 * A sale-level discount dialog with three tabs: a manual amount, a coupon, and loyalty-point
 * redemption. The manual amount is typed or set by percent buttons, filtered to at most two
 * decimals, and checked against the gross before discount. Enter in the amount box raises
 * Confirmed for the host. The coupon and loyalty actions change the shared PromoState and then
 * await host callbacks that recompute the sale, with _busy keeping those async actions from
 * overlapping. The loyalty balance is fetched each time that tab is selected.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using TellaVia.App.Localization;
using TellaVia.Core.Api;
using TellaVia.Core.Sales;
namespace TellaVia.App.Views.Sales.Modals;

public partial class DiscountModal : UserControl
{
    /// <summary>
    /// Accepts digits, at most one dot and at most two digits after it; the empty string and a lone
    /// "." also match, so editing never gets stuck halfway.
    /// </summary>
    private static readonly Regex Allowed = new("^\\d*\\.?\\d{0,2}$", RegexOptions.Compiled);
    private readonly decimal _grossBefore;
    private readonly string _currency;
    private readonly PromoState? _promo;
    private readonly Func<Task<PromoResult>>? _refresh;
    private readonly Func<string, Task<PromoResult>>? _applyCoupon;
    private readonly Func<Task<LoyaltyBalance?>>? _balance;
    private readonly bool _hasCustomer;
    /// <summary>
    /// Set while a coupon or loyalty callback is in flight; both click handlers return early while
    /// it is true, so a second click cannot start another refresh.
    /// </summary>
    private bool _busy;

    // sale-level: the discount, coupon and loyalty tabs. The Core owns the amounts.
    public DiscountModal(decimal grossBefore, decimal current, string currency,
        PromoState? promo = null, bool hasCustomer = false,
        Func<Task<PromoResult>>? refresh = null,
        Func<string, Task<PromoResult>>? applyCoupon = null,
        Func<Task<LoyaltyBalance?>>? balance = null)
    {
        InitializeComponent();
        _grossBefore = grossBefore;
        _currency = currency;
        _promo = promo;
        _hasCustomer = hasCustomer;
        _refresh = refresh;
        _applyCoupon = applyCoupon;
        _balance = balance;

        // Zero or negative current discounts show as "0"; the "0.##" format drops trailing zeros,
        // so 12.50 shows as "12.5".
        AmountBox.Text = current > 0m
            ? current.ToString("0.##", CultureInfo.InvariantCulture) : "0";
        BaseHint.Text = L.Instance["sales.discount_base"] + "  "
                        + grossBefore.ToString("N2", CultureInfo.InvariantCulture)
                        + (currency.Length > 0 ? " " + currency : "");

        // a coupon already on the sale shows in the coupon box
        if (promo != null)
        {
            CouponBox.Text = promo.CouponCode;
            // The hint is the placeholder for the coupon box, so it shows only when the existing
            // code is empty.
            CouponHint.Visibility = promo.CouponCode.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        RenderCoupon();

        TabDiscount.Checked += (_, _) => ShowTab("discount");
        TabCoupon.Checked += (_, _) => ShowTab("coupon");
        TabLoyalty.Checked += (_, _) => ShowTab("loyalty");
    }

    /// <summary>
    /// The host decides what confirming means; the dialog raises the event and does not check the
    /// amount itself.
    /// </summary>
    public event EventHandler? Confirmed; // Enter in the amount box - the no-mouse hand

    public TextBox FirstField => AmountBox;

    public decimal Amount
    {
        // Unparsable, zero or negative text all read as 0, so callers never see a negative
        // discount.
        get => decimal.TryParse(AmountBox.Text.Trim(), NumberStyles.Any,
                   CultureInfo.InvariantCulture, out var d) && d > 0m ? d : 0m;
    }

    public bool Validate()
    {
        // Zero passes, which allows clearing the discount; for example, 90 against a gross of
        // 84.50 fails and shows the error.
        var ok = Amount <= _grossBefore;
        ErrorText.Text = ok ? "" : L.Instance["sales.discount_too_big"];
        ErrorText.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
        return ok;
    }

    private void ShowTab(string tab)
    {
        DiscountPane.Visibility = tab == "discount" ? Visibility.Visible : Visibility.Collapsed;
        CouponPane.Visibility = tab == "coupon" ? Visibility.Visible : Visibility.Collapsed;
        LoyaltyPane.Visibility = tab == "loyalty" ? Visibility.Visible : Visibility.Collapsed;
        // Discard is deliberate: the load runs in the background and writes to the loyalty
        // controls when it finishes.
        if (tab == "loyalty") _ = LoadBalanceAsync();
    }

    private string Money(decimal value) =>
        value.ToString("N2", CultureInfo.InvariantCulture) + (_currency.Length > 0 ? " " + _currency : "");

    // ---------------- coupon ----------------
    private void RenderCoupon()
    {
        // A null promo counts as no coupon applied, so the button offers Apply.
        var applied = _promo?.CouponApplied == true;
        CouponBtn.Content = L.Instance[applied ? "sales.remove" : "sales.apply"];
        CouponBox.IsEnabled = !applied && !_busy;
        CouponBtn.IsEnabled = !_busy;
        CouponOk.Visibility = applied ? Visibility.Visible : Visibility.Collapsed;
        CouponOkText.Text = L.Instance["sales.coupon_applied"] + "  −" + Money(_promo?.CouponAmount ?? 0m);
    }

    private void Coupon_TextChanged(object sender, TextChangedEventArgs e)
    {
        CouponHint.Visibility = CouponBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        CouponError.Visibility = Visibility.Collapsed;
    }

    private void Coupon_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        Coupon_Click(sender, e);
        e.Handled = true;
    }

    private async void Coupon_Click(object sender, RoutedEventArgs e)
    {
        // With no promo or no callbacks, the coupon tab stays inert instead of failing.
        if (_promo == null || _applyCoupon == null || _refresh == null || _busy) return;
        _busy = true;
        CouponBtn.IsEnabled = false;
        CouponError.Visibility = Visibility.Collapsed;
        try
        {
            PromoResult res;
            // The same button toggles: when a coupon is applied, it clears the coupon locally and
            // asks the host to recompute without it.
            if (_promo.CouponApplied)
            {
                _promo.CouponApplied = false;
                _promo.CouponCode = "";
                _promo.CouponAmount = 0m;
                CouponBox.Text = "";
                res = await _refresh();
            }
            else
            {
                var code = CouponBox.Text.Trim();
                // An empty code returns inside the try, so the finally block still clears _busy
                // and re-renders.
                if (code.Length == 0) return;
                res = await _applyCoupon(code);
            }
            // On failure, the message stays visible until the coupon text changes or the next
            // click.
            if (!res.Ok)
            {
                CouponError.Text = res.Error;
                CouponError.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            _busy = false;
            // Re-rendering reads _promo again, so any state the callbacks changed decides the
            // button label and the amount shown.
            RenderCoupon();
        }
    }

    // ---------------- loyalty ----------------
    private async Task LoadBalanceAsync()
    {
        if (_promo == null) return;
        if (!_hasCustomer)
        {
            // no customer = nothing to redeem on; the tab says why rather than offering a dead button
            LoyaltyState.Text = L.Instance["sales.loyalty_need_customer"];
            LoyaltyDetail.Text = "";
            LoyaltyBtn.Visibility = Visibility.Collapsed;
            return;
        }
        // While points are already being redeemed, the cancel view is shown and no balance is
        // fetched.
        if (_promo.UseLoyalty)
        {
            ShowRedeeming();
            return;
        }
        LoyaltyState.Text = L.Instance["common.loading"];
        LoyaltyDetail.Text = "";
        LoyaltyBtn.Visibility = Visibility.Collapsed;
        if (_balance == null) return;
        var bal = await _balance();
        // A null balance is treated as the loyalty service being unreachable; the button stays
        // hidden.
        if (bal == null)
        {
            LoyaltyState.Text = L.Instance["sales.promo_offline"];
            LoyaltyDetail.Text = "";
            return;
        }
        LoyaltyState.Text = bal.Points.ToString(CultureInfo.InvariantCulture) + " " + L.Instance["sales.points"];
        if (bal.Points <= 0)
        {
            LoyaltyDetail.Text = L.Instance["sales.loyalty_no_points"];
            LoyaltyBtn.Visibility = Visibility.Collapsed;
            return;
        }
        // For example, with 40 points and a minimum of 100, the detail asks for 60 more.
        if (bal.Points < bal.MinRedeem)
        {
            LoyaltyDetail.Text = L.Instance.T("sales.loyalty_need_more",
                ("n", bal.MinRedeem - bal.Points));
            LoyaltyBtn.Visibility = Visibility.Collapsed;
            return;
        }
        LoyaltyDetail.Text = L.Instance["sales.loyalty_ready"];
        LoyaltyBtn.Content = L.Instance["sales.loyalty_use"];
        LoyaltyBtn.Visibility = Visibility.Visible;
    }

    private void ShowRedeeming()
    {
        LoyaltyState.Text = L.Instance["sales.loyalty_redeem"] + "  −" + Money(_promo?.LoyaltyRedeem ?? 0m);
        LoyaltyDetail.Text = (_promo?.LoyaltyPoints ?? 0).ToString(CultureInfo.InvariantCulture)
                             + " " + L.Instance["sales.points"];
        LoyaltyBtn.Content = L.Instance["sales.loyalty_cancel_use"];
        LoyaltyBtn.Visibility = Visibility.Visible;
    }

    private async void Loyalty_Click(object sender, RoutedEventArgs e)
    {
        if (_promo == null || _refresh == null || _busy) return;
        _busy = true;
        LoyaltyBtn.IsEnabled = false;
        LoyaltyError.Visibility = Visibility.Collapsed;
        try
        {
            // The flag flips before the refresh so the host recomputes with the new choice; it is
            // not reverted when the refresh reports an error.
            _promo.UseLoyalty = !_promo.UseLoyalty;
            var res = await _refresh();
            if (!res.Ok)
            {
                LoyaltyError.Text = res.Error;
                LoyaltyError.Visibility = Visibility.Visible;
            }
            if (_promo.UseLoyalty) { ShowRedeeming(); return; }
            // After redemption is cancelled, the balance is fetched again so the tab shows whether
            // points can still be used.
            await LoadBalanceAsync();
        }
        finally
        {
            _busy = false;
            // Re-enabled on every path, including an early return from the redeeming branch.
            LoyaltyBtn.IsEnabled = true;
        }
    }

    private void Percent_Click(object sender, RoutedEventArgs e)
    {
        // Each percent button carries its whole-number percentage in Tag; a button without a
        // usable Tag does nothing.
        if (sender is not Button b || b.Tag is not string tag
            || !int.TryParse(tag, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pct)) return;
        // For example, 15% of 84.50 is 12.675, which rounds away from zero to 12.68.
        var d = Math.Round(_grossBefore * pct / 100m, 2, MidpointRounding.AwayFromZero);
        AmountBox.Text = d.ToString("0.##", CultureInfo.InvariantCulture);
        AmountBox.Focus();
        // Selecting the text lets the cashier overwrite the suggested amount by typing.
        AmountBox.SelectAll();
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void Amount_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        Confirmed?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void Numeric_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox t) return;
        // Builds the text as it would be after the keystroke, replacing any selection: "12.3" plus
        // "4" gives "12.34" (accepted), while "12.34" plus "5" is rejected.
        var next = t.Text.Remove(t.SelectionStart, t.SelectionLength).Insert(t.SelectionStart, e.Text);
        e.Handled = !Allowed.IsMatch(next);
    }
}
