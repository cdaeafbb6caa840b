/*
 * Runs one sale at a time in the cart held in _cart: tile taps and barcode scans add lines, and
 * the dialogs change notes, manual items, customer, discount and held sales. Changes to lines or
 * customer go through CartChanged, which redraws through RenderCart and chains a promotion refresh
 * onto _promoRefresh. Paying waits for that chain, then issues the invoice, prints kitchen tickets
 * when enabled, uploads it and shows the result. Closing the result calls NewSale, which replaces
 * the cart. Hold, recall and new sale replace _cart with another object instead of emptying it,
 * and pending refreshes compare references to notice this.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using TellaVia.App.Controls;
using TellaVia.App.Localization;
using TellaVia.App.Media;
using TellaVia.App.Printing;
using TellaVia.App.Theming;
using TellaVia.App.Views.Catalog;
using TellaVia.App.Views.Sales.Modals;
using TellaVia.Core.Api;
using TellaVia.Core.Auth;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Printing;
using TellaVia.Core.Sales;
using TellaVia.Core.Sync;

namespace TellaVia.App.Views.Sales;

/// <summary>
/// The till's main page: products by category (or a barcode box, for the barcode cashier type)
/// on one side, the cart on the other, and the dialogs of a sale around them. Paying issues the
/// invoice in the cashier's open shift.
/// </summary>
public partial class SaleScreen : UserControl
{
    /// <summary>
    /// The active store's currency code, empty without a store; every Money call and the
    /// currency-aware dialogs use it.
    /// </summary>
    private string _currency = "";
    /// <summary>
    /// Zero without a store; any rate above zero makes new product and manual lines taxable by
    /// default.
    /// </summary>
    private decimal _vatRate;
    private long _storeId;
    /// <summary>
    /// Replaced, never cleared, on hold, recall and new sale; RefreshPromoAsync relies on the
    /// reference changing.
    /// </summary>
    private Cart _cart = new();
    private IReadOnlyList<CatalogProduct> _products = [];
    /// <summary>
    /// The tiles now in the grid; RenderCart writes each one's cart quantity.
    /// </summary>
    private List<ProductTile> _tiles = [];
    /// <summary>
    /// Null stands for all categories, which the chip with Id 0 represents.
    /// </summary>
    private long? _category;
    /// <summary>
    /// Set while PayAsync runs, so a second pay click returns at once instead of issuing a second
    /// invoice.
    /// </summary>
    private bool _paying;
    /// <summary>The latest refresh of the sale's promotions; each waits for the one before, and pay waits for it.</summary>
    private Task _promoRefresh = Task.CompletedTask;

    public SaleScreen()
    {
        InitializeComponent();
        // Runs on every showing, not just the first, so each of these values is read again.
        Loaded += (_, _) =>
        {
            // The store, the catalogue, the language and the cashier type may have changed while the screen was away.
            var store = DeviceScope.ActiveStore();
            _currency = store?.CurrencyCode ?? "";
            _vatRate = store?.VatRate ?? 0;
            // Used for product photos, held carts and the customer picker.
            _storeId = DeviceScope.Resolve().StoreId;
            // Any cashier type other than "barcode" shows the product grid instead of the scan
            // box.
            var scanning = AppPrefs.Current.CashierType == "barcode";
            ScanPane.Visibility = scanning ? Visibility.Visible : Visibility.Collapsed;
            ProductPane.Visibility = scanning ? Visibility.Collapsed : Visibility.Visible;
            // The "all categories" chip comes first; a category shows its English name just
            // outside Arabic and when it has one, the same rule as Shown.
            CategoryList.ItemsSource = new[] { new CategoryChip { Id = 0, Name = L.Instance["sales.all_categories"], Selected = _category is null } }
                .Concat(CatalogService.Categories().Select(c => new CategoryChip
                {
                    Id = c.Id, Name = L.Instance.IsArabic || string.IsNullOrWhiteSpace(c.NameEn) ? c.Name : c.NameEn,
                    Selected = c.Id == _category,
                }))
                .ToList();
            // Uses the remembered category, so the choice survives leaving and returning.
            ShowProducts(_category);
            RenderCart();
            // Visible when nobody is signed in or the user has no open shift.
            ShiftHint.Visibility = Session.Current() is { } user && ShiftService.Current(user.Id) is not null
                ? Visibility.Collapsed : Visibility.Visible;
            if (scanning) ScanBox.Focus();
        };
    }

    /// <summary>
    /// Reloads the products of a category (null for all) and rebuilds every tile, replacing _tiles.
    /// </summary>
    private void ShowProducts(long? categoryId)
    {
        _category = categoryId;
        _products = CatalogService.Products(categoryId);
        var appearance = new GridCardAppearance(AppPrefs.Current);
        _tiles = _products.Select(p =>
        {
            // Initial is the first character, or empty for an empty name.
            var name = Shown(p.Name, p.NameEn);
            var tile = new ProductTile
            {
                Id = p.Id, Display = name, Initial = name.Length > 0 ? name[..1] : "", Sellable = true,
                PriceText = Money(p.Price), Appearance = appearance,
                Photo = Photos.Load(_storeId, p.Image, appearance.PhotoWidth),
                StockText = p.Stock?.ToString("0.##", CultureInfo.InvariantCulture) ?? "",
            };
            tile.TileWidth = tile.Appearance.MinWidth;
            return tile;
        }).ToList();
        ProductGrid.ItemsSource = _tiles;
        // New tiles start without quantities, and RenderCart only reaches the tiles that existed
        // when it ran.
        foreach (var tile in _tiles) tile.UpdateCartQuantity(_cart.QuantityOf(tile.Id));
    }

    private void Category_Checked(object sender, RoutedEventArgs e)
    {
        // Tag 0 is the "all categories" chip, so it maps to null.
        if (sender is RadioButton { Tag: long id }) ShowProducts(id == 0 ? null : id);
    }

    private void Product_Click(object sender, RoutedEventArgs e)
    {
        // The product must be in the shown list; an id not there is ignored.
        if (sender is Button { Tag: long id } && _products.FirstOrDefault(p => p.Id == id) is { } product) Add(product);
    }

    private void Scan_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter on a blank box does nothing and is left unhandled.
        if (e.Key != Key.Enter || ScanBox.Text.Trim().Length == 0) return;
        e.Handled = true;
        if (CatalogService.ByNumber(ScanBox.Text) is { } product)
        {
            Add(product);
            Sounds.Success();
        }
        else
        {
            Sounds.Error();
            Notify.Warn(L.Instance["sales.barcode_unknown"]);
        }
        // Cleared after a hit and a miss alike, ready for the next scan.
        ScanBox.Clear();
    }

    private void Add(CatalogProduct product)
    {
        // The line's taxable flag follows whether the store has any VAT rate.
        _cart.AddProduct(product.Id, product.Name, product.NameEn, product.Price, _vatRate > 0);
        CartChanged();
    }

    /// <summary>Redraws the cart, its totals and the quantities the tiles show.</summary>
    private void RenderCart()
    {
        // Rebuilds every row from the cart's lines; it does not refresh promotions, which
        // CartChanged does.
        CartList.ItemsSource = _cart.Lines.Select(l =>
        {
            var name = Shown(l.Name, l.NameEn);
            return new CartRow
            {
                Key = l.Key,
                Display = name,
                Initial = name.Length > 1 ? name[..2] : name,
                QtyText = l.Quantity.ToString("0.##", CultureInfo.InvariantCulture),
                TotalText = Money(l.Total),
                Note = l.Note ?? "",
                CanNote = true,
                IsManual = l.ProductId is null,
            };
        }).ToList();
        var totals = _cart.Totals(_vatRate);
        SubtotalText.Text = Money(totals.Subtotal);
        // Shown negated, so a discount of 5 displays as Money(-5).
        DiscountText.Text = Money(-totals.Discount);
        TaxText.Text = Money(totals.Tax);
        TotalText.Text = Money(totals.Total);
        CustomerText.Text = _cart.Customer?.Name ?? L.Instance["sales.customer_none"];
        ClearCustomerButton.Visibility = _cart.Customer is null ? Visibility.Collapsed : Visibility.Visible;
        var any = _cart.Lines.Count > 0;
        EmptyCart.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        // Paying, holding and discounting need at least one line.
        CashButton.IsEnabled = CardButton.IsEnabled = HoldButton.IsEnabled = DiscountButton.IsEnabled = any;
        foreach (var tile in _tiles) tile.UpdateCartQuantity(_cart.QuantityOf(tile.Id));
    }

    /// <summary>Redraws the cart after its lines or its customer changed, and refreshes its promotions for it.</summary>
    private void CartChanged()
    {
        RenderCart();
        // Each refresh awaits the one before, so they run in order, and PayAsync awaits the last.
        _promoRefresh = RefreshPromoAsync(_promoRefresh);
    }

    /// <summary>
    /// While a coupon or points are on the sale, sets their amounts again for the sale as it now
    /// stands, after the refresh before it; a coupon that no longer holds is dropped, and the
    /// cashier is told why.
    /// </summary>
    private async Task RefreshPromoAsync(Task previous)
    {
        await previous;
        // Kept so a refresh that ends after the cart was replaced does not redraw a different
        // sale.
        var cart = _cart;
        // With no coupon applied and no points used there is nothing to refresh.
        if (cart.Promo is { CouponApplied: false, UseLoyalty: false }) return;
        // Uses the subtotal and customer as they stand once the earlier refreshes are done.
        var result = await PromoAsync(s => s.RefreshAsync(cart.Promo, cart.Totals(_vatRate).Subtotal, cart.Customer?.Id));
        if (result.Error is { } error) Notify.Warn(error);
        // The reference check skips the redraw when hold, recall or a new sale replaced the cart
        // meanwhile.
        if (cart == _cart) RenderCart();
    }

    /// <summary>
    /// Finds the cart line whose key is in the sender's Tag; null when the Tag is not a string or
    /// the key is gone.
    /// </summary>
    private CartLine? Line(object sender) =>
        sender is FrameworkElement { Tag: string key } ? _cart.Lines.FirstOrDefault(l => l.Key == key) : null;

    private void Increase_Click(object sender, RoutedEventArgs e)
    {
        if (Line(sender) is not { } line) return;
        _cart.SetQuantity(line.Key, line.Quantity + 1);
        CartChanged();
    }

    private void Decrease_Click(object sender, RoutedEventArgs e)
    {
        if (Line(sender) is not { } line) return;
        _cart.SetQuantity(line.Key, line.Quantity - 1);
        CartChanged();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Line(sender) is not { } line) return;
        _cart.Remove(line.Key);
        CartChanged();
    }

    private void Note_Click(object sender, RoutedEventArgs e)
    {
        if (Line(sender) is not { } line) return;
        var note = new ItemNote(Shown(line.Name, line.NameEn), line.Note);
        var shell = Dialog(note, "sales.item_note", note.FirstField, "common.ok");
        // Shared by the dialog's own Confirmed event and the footer button.
        void Apply()
        {
            _cart.SetNote(line.Key, note.Note);
            shell.Close();
            // Redraws without refreshing promotions.
            RenderCart();
        }
        note.Confirmed += (_, _) => Apply();
        ((Button)shell.Footer!).Click += (_, _) => Apply();
    }

    private void Manual_Click(object sender, RoutedEventArgs e)
    {
        // The dialog's taxable choice starts from whether the store has VAT.
        var item = new ManualItem(_vatRate > 0);
        var shell = Dialog(item, "sales.manual_item", item.FirstField, "sales.add");
        void Apply()
        {
            // An invalid entry keeps the dialog open.
            if (!item.Validate()) return;
            _cart.AddManual(item.ItemName, item.Price, item.Quantity, item.Taxable);
            shell.Close();
            CartChanged();
        }
        item.Confirmed += (_, _) => Apply();
        ((Button)shell.Footer!).Click += (_, _) => Apply();
    }

    private void Customer_Click(object sender, RoutedEventArgs e)
    {
        // Api is passed as a factory, so the picker makes a client per call and gets null offline.
        var picker = new CustomerPicker(_storeId, Api);
        var shell = ModalService.Open(new ModalShell
        {
            Content = picker, TitleKey = "sales.customer", Size = ModalSize.Sm, InitialFocus = picker.FirstField,
        });
        picker.Picked += (_, customer) =>
        {
            // Points go when the customer changes, including from none: with customer 7 on the
            // sale, picking 7 keeps them and picking 9 drops them.
            if (customer.Id != _cart.Customer?.Id) DropPoints();
            _cart.Customer = customer;
            shell.Close();
            CartChanged();
        };
    }

    private void ClearCustomer_Click(object sender, RoutedEventArgs e)
    {
        _cart.Customer = null;
        DropPoints();
        CartChanged();
    }

    /// <summary>
    /// Clears the loyalty fields without redrawing; each caller then calls CartChanged.
    /// </summary>
    private void DropPoints()
    {
        // Points belong to the customer who had them.
        _cart.Promo.UseLoyalty = false;
        _cart.Promo.LoyaltyPoints = 0;
        _cart.Promo.LoyaltyRedeem = 0;
    }

    /// <summary>The discount, with the coupon and the loyalty points the platform rules.</summary>
    private void Discount_Click(object sender, RoutedEventArgs e)
    {
        // The subtotal and customer are taken when the dialog opens; its refresh and coupon calls
        // keep using these values.
        var gross = _cart.Totals(_vatRate).Subtotal;
        var customerId = _cart.Customer?.Id;
        var modal = new DiscountModal(gross, _cart.Discount, _currency, _cart.Promo, customerId is not null,
            refresh: () => PromoAsync(s => s.RefreshAsync(_cart.Promo, gross, customerId)),
            applyCoupon: code => PromoAsync(s => s.ApplyCouponAsync(_cart.Promo, code, gross)),
            balance: () => BalanceAsync(customerId));
        // The modal's refresh and coupon calls change _cart.Promo directly, read each time they
        // run.
        var shell = Dialog(modal, "sales.discount", modal.FirstField, "common.ok");
        void Apply()
        {
            if (!modal.Validate()) return;
            // Sets just the manual discount; the coupon and points are already on _cart.Promo.
            _cart.Discount = modal.Amount;
            shell.Close();
            RenderCart();
        }
        modal.Confirmed += (_, _) => Apply();
        ((Button)shell.Footer!).Click += (_, _) => Apply();
        // Redraws on every close, cancel included, because the modal may have changed the
        // promotions.
        shell.Closed += (_, _) => RenderCart();
    }

    /// <summary>A promotion call through the platform; without a session it answers as offline.</summary>
    private static async Task<PromoResult> PromoAsync(Func<PromoService, Task<PromoResult>> call)
    {
        // The client is disposed after the call; without one, no call is made and the offline
        // message comes back.
        using var api = Api();
        return api is null ? new PromoResult(false, L.Instance["sales.promo_offline"]) : await call(new PromoService(api));
    }

    /// <summary>The customer's points; null (offline) without a session or a customer.</summary>
    private static async Task<LoyaltyBalance?> BalanceAsync(long? customerId)
    {
        using var api = Api();
        // Null without a session, and also without a customer.
        return api is null || customerId is not { } id ? null : await new PromoService(api).BalanceAsync(id);
    }

    private void Hold_Click(object sender, RoutedEventArgs e)
    {
        // Holding needs a signed-in user and at least one line.
        if (Session.Current() is not { } user || _cart.Lines.Count == 0) return;
        HeldCartService.Hold(_cart, _storeId, user.Id);
        // The held cart stays with the service; the screen starts on a fresh one.
        _cart = new Cart();
        RenderCart();
        Notify.Success(L.Instance["sales.held_done"]);
    }

    private void Held_Click(object sender, RoutedEventArgs e)
    {
        if (Session.Current() is not { } user) return;
        var held = new HeldCarts(_storeId, user.Id, _currency);
        var shell = ModalService.Open(held, "sales.held_carts", ModalSize.Sm);
        // Warns with the number of held carts the list reports as dropped.
        held.Dropped += (_, count) => Notify.Warn(L.Instance.T("sales.held_dropped", ("count", count)));
        held.Emptied += (_, _) => shell.Close();
        held.RecallRequested += (_, localId) =>
        {
            // The sale on screen is held in its turn, so recalling loses nothing.
            if (_cart.Lines.Count > 0) HeldCartService.Hold(_cart, _storeId, user.Id);
            // A recall that finds nothing leaves an empty cart.
            _cart = HeldCartService.Recall(localId) ?? new Cart();
            shell.Close();
            // CartChanged, not just RenderCart, so the recalled sale's coupon or points are
            // refreshed.
            CartChanged();
        };
    }

    private void Recent_Click(object sender, RoutedEventArgs e)
    {
        var recent = new RecentInvoices(_currency);
        recent.OpenRequested += (_, uuid) =>
        {
            // An invoice whose detail cannot be read opens nothing.
            if (InvoiceService.DetailOf(uuid) is { } detail) InvoiceDetail.Open(detail, _currency);
        };
        ModalService.Open(recent, "sales.invoices", ModalSize.Lg);
    }

    private void Options_Click(object sender, RoutedEventArgs e) => SalesOptions.Show();

    private void PrintBarcode_Click(object sender, RoutedEventArgs e)
    {
        // The tile comes from the sender's DataContext; its product must be in the shown list.
        if ((sender as FrameworkElement)?.DataContext is not ProductTile tile
            || _products.FirstOrDefault(p => p.Id == tile.Id) is not { } product) return;
        var card = new BarcodeCard(LabelSubject.Of(product), _currency);
        card.Shell = ModalService.Open(card, "sales.print_barcode", ModalSize.Lg);
    }

    /// <summary>
    /// Cash pays the whole total, with no change.
    /// </summary>
    private async void PayCash_Click(object sender, RoutedEventArgs e) =>
        await PayAsync(total => new PaymentDecision { Cash = total, PaymentMethod = (int)PaymentMethod.Cash });

    /// <summary>
    /// Card pays the whole total as the network amount.
    /// </summary>
    private async void PayCard_Click(object sender, RoutedEventArgs e) =>
        await PayAsync(total => new PaymentDecision { Network = total, PaymentMethod = (int)PaymentMethod.Card });

    /// <summary>
    /// Issues the invoice in the cashier's open shift, with the promotions as last refreshed and
    /// the payment <paramref name="decide"/> makes of its total, prints the kitchen's tickets when
    /// the kitchen prints, uploads it and shows the result as read back; its closing starts the
    /// next sale.
    /// </summary>
    private async Task PayAsync(Func<decimal, PaymentDecision> decide)
    {
        // A running payment, no user or an empty cart returns without a word.
        if (_paying || Session.Current() is not { } user || _cart.Lines.Count == 0) return;
        // A missing shift is reported, since the invoice belongs to the open shift.
        if (ShiftService.Current(user.Id) is null)
        {
            Notify.Warn(L.Instance["sales.no_open_shift"]);
            return;
        }
        // Set before the first await, so clicks during the awaits stop at the guard above.
        _paying = true;
        try
        {
            // Waits so the total includes the latest coupon and points amounts.
            await _promoRefresh;
            var decision = decide(_cart.Totals(_vatRate).Total);
            var invoice = InvoiceService.Issue(_cart, new Payment(decision.Cash, decision.Network, decision.Transfer,
                decision.Change, decision.PaymentMethod, decision.InvoiceType), user);
            // Kitchen printing runs only when enabled; its failures are joined one per line into
            // one warning, and the sale goes on to upload.
            if (KitchenSettings.Current().Enabled
                && await KitchenPrinting.PrintAsync(invoice.LocalUuid) is { Failures.Count: > 0 } kitchen)
                Notify.Warn(string.Join(Environment.NewLine, kitchen.Failures));
            await UploadAsync(invoice.LocalUuid, user);
            // Shows the invoice as read back from the local store, falling back to the one just
            // issued; NewSale runs when the window closes.
            await IssueSuccess.ShowAsync(IssuedDocument.FromLocal(invoice.LocalUuid) ?? invoice, automatic: true, NewSale);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Just the listed data and state errors are logged and reported here; other exceptions
            // are not caught.
            App.Log("Issue", ex);
            Notify.Warn(L.Instance["sales.issue_failed"]);
        }
        finally
        {
            // Cleared on failure too, so the till can try again.
            _paying = false;
        }
    }

    private static async Task UploadAsync(string localUuid, PosUser user)
    {
        // Without a token no upload is tried here.
        if (string.IsNullOrEmpty(user.ApiToken)) return;
        using var api = new AlvirelApi { Token = user.ApiToken };
        try
        {
            // Upload errors from the platform are not thrown here; the listed database errors are
            // logged and the result still shows.
            await new InvoiceService(api).FlushOneAsync(localUuid, user);
        }
        catch (Exception ex) when (ex is DbUpdateException or Microsoft.Data.Sqlite.SqliteException)
        {
            // The invoice stays queued; the result window's retry sends it again.
            App.Log("InvoiceUpload", ex);
        }
    }

    /// <summary>
    /// A fresh cart replaces the paid one; barcode mode gets the scan box back in focus.
    /// </summary>
    private void NewSale()
    {
        _cart = new Cart();
        RenderCart();
        if (ScanPane.Visibility == Visibility.Visible) ScanBox.Focus();
    }

    /// <summary>A small modal with one primary footer button.</summary>
    private static ModalShell Dialog(FrameworkElement content, string titleKey, IInputElement focus, string buttonKey) =>
        ModalService.Open(new ModalShell
        {
            Content = content, TitleKey = titleKey, Size = ModalSize.Sm, InitialFocus = focus,
            Footer = new Button { Content = L.Instance[buttonKey], Style = (Style)Application.Current.FindResource("Btn.Primary"), MinWidth = 120 },
        });

    /// <summary>A platform client for the signed-in user; null offline (no token).</summary>
    private static AlvirelApi? Api() =>
        Session.Current()?.ApiToken is { Length: > 0 } token ? new AlvirelApi { Token = token } : null;

    /// <summary>The name in the interface language: the English one only in English, and only when there is one.</summary>
    private static string Shown(string name, string? nameEn) =>
        L.Instance.IsArabic || string.IsNullOrWhiteSpace(nameEn) ? name : nameEn;

    /// <summary>
    /// Formats with the store's currency through the shared label formatter.
    /// </summary>
    private string Money(decimal value) => LabelVisual.Price(value, _currency);
}
