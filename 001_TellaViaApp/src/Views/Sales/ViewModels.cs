/*
 * Two view models back the sales product grid. ProductTile carries display data fixed at creation,
 * plus a favorite flag and a cart quantity that change only through its Update methods. Those
 * methods raise PropertyChanged for each property derived from the changed field. CategoryChip
 * raises notifications from its Name and Selected setters. Both classes raise nothing when the new
 * value equals the current one.
 */
using System.ComponentModel;
using System.Windows.Media;
using TellaVia.App.Theming;

namespace TellaVia.App.Views.Sales;

/// <summary>
/// مربع المنتج في شبكة الكاشير: الاسم والصورة وسطر السعر والمتوفر وشارة الخصم،
/// مع حالة المفضلة وكمية المنتج في الفاتورة الحالية.
/// </summary>
public sealed class ProductTile : INotifyPropertyChanged
{
    public long Id { get; init; }
    public string Display { get; init; } = "";
    public string Initial { get; init; } = "";
    public ImageSource? Photo { get; init; }
    public bool Sellable { get; init; }
    public string PriceText { get; init; } = "";
    public string StockText { get; init; } = "";
    public string BadgeText { get; init; } = "";
    public bool HasBadge { get; init; }
    public System.Windows.Media.Brush BadgeBg { get; init; } = System.Windows.Media.Brushes.Transparent;
    public System.Windows.Media.Brush BadgeInk { get; init; } = System.Windows.Media.Brushes.Black;
    /// <summary>
    /// Each tile builds its own instance from AppPrefs.Current when it is created.
    /// </summary>
    public GridCardAppearance Appearance { get; init; } = new(AppPrefs.Current);
    /// <summary>
    /// Unlike the favorite and cart members, setting this raises no PropertyChanged.
    /// </summary>
    public double TileWidth { get; set; }

    /// <summary>قابل للتغيير بعد الإنشاء عكس بقية الحقول المُجمدة: كل Property
    /// مُغيّر هنا يُبلغ عبر INotifyPropertyChanged ليُعاد رسم القالب.</summary>
    private bool _isFavorite;
    public bool IsFavorite => _isFavorite;
    public bool CanFavorite { get; init; }
    /// <summary>
    /// Recomputed on every read, so it shows the remove text while the tile is a favorite and the
    /// add text otherwise.
    /// </summary>
    public string FavoriteHint => TellaVia.App.Localization.L.Instance[_isFavorite ? "sales.favorite_remove" : "sales.favorite_add"];
    public void UpdateFavorite(bool favorite)
    {
        // An unchanged value returns early, so bound views see no redundant notifications.
        if (_isFavorite == favorite) return;
        _isFavorite = favorite;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFavorite)));
        // FavoriteHint is derived from _isFavorite, so it must be announced along with IsFavorite.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FavoriteHint)));
    }

    /// <summary>كمية المنتج في الفاتورة الحالية.</summary>
    private decimal _cartQuantity;
    public decimal CartQuantity => _cartQuantity;
    public bool IsInCart => _cartQuantity > 0;
    /// <summary>
    /// The invariant "0.##" format drops trailing zeros and rounds to two decimals: 3 gives "3",
    /// 2.50 gives "2.5", 1.256 gives "1.26".
    /// </summary>
    public string CartQuantityText => TellaVia.App.Localization.L.Instance.T("sales.in_cart", ("qty", _cartQuantity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
    public void UpdateCartQuantity(decimal quantity)
    {
        if (_cartQuantity == quantity) return;
        _cartQuantity = quantity;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CartQuantity)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInCart)));
        // All three properties derive from _cartQuantity. Going from 0 to 1 flips IsInCart to
        // true, and a zero or negative quantity leaves it false.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CartQuantityText)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// تبويب فئة في شبكة المنتجات: `Selected` = الفئة النشطة حالياً.
/// </summary>
public sealed class CategoryChip : INotifyPropertyChanged
{
    private string _name = "";
    private bool _selected;
    public long Id { get; init; }
    public string Name
    {
        get => _name;
        set
        {
            if (_name == value) return;
            _name = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
        }
    }
    public bool Selected
    {
        get => _selected;
        set
        {
            // Assigning the same value does nothing, so re-selecting the active chip fires no
            // event.
            if (_selected == value) return;
            _selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
