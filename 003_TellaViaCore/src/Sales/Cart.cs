namespace TellaVia.Core.Sales;

/// <summary>
/// A line of the sale being rung up: a catalogue product or a manual item (no product). The unit
/// price includes VAT, as the shelf shows it.
/// </summary>
public sealed record CartLine(string Key, long? ProductId, string Name, string? NameEn, decimal Quantity,
    decimal UnitPrice, bool Taxable, string? Note)
{
    public decimal Total => Math.Round(Quantity * UnitPrice, 2);
}

/// <summary>A sale's sums: lines, discount, the VAT in what is left, and what the customer pays.</summary>
public sealed record CartTotals(decimal Subtotal, decimal Discount, decimal Tax, decimal Total);

/// <summary>The sale the sale screen fills: its lines, a discount on the whole sale and a customer.</summary>
public sealed class Cart
{
    private readonly List<CartLine> _lines = [];

    public IReadOnlyList<CartLine> Lines => _lines;
    /// <summary>The cashier's discount on the whole sale.</summary>
    public decimal Discount { get; set; }
    public CustomerHit? Customer { get; set; }
    /// <summary>The coupon and loyalty points on the sale; their amounts come off with the discount.</summary>
    public PromoState Promo { get; internal set; } = new();

    /// <summary>Adds a catalogue product; a product already on a line without a note takes one more.</summary>
    public CartLine AddProduct(long productId, string name, string? nameEn, decimal unitPrice, bool taxable, decimal quantity = 1)
    {
        var index = _lines.FindIndex(l => l.ProductId == productId && l.UnitPrice == unitPrice && l.Note is null);
        if (index >= 0) return _lines[index] = _lines[index] with { Quantity = _lines[index].Quantity + quantity };
        return Append(new CartLine(NewKey(), productId, name, nameEn, quantity, unitPrice, taxable, null));
    }

    /// <summary>Adds an item that is not in the catalogue.</summary>
    public CartLine AddManual(string name, decimal unitPrice, decimal quantity, bool taxable) =>
        Append(new CartLine(NewKey(), null, name, null, quantity, unitPrice, taxable, null));

    /// <summary>Sets a line's quantity; zero or less removes the line.</summary>
    public void SetQuantity(string key, decimal quantity)
    {
        if (quantity <= 0) Remove(key);
        else Update(key, l => l with { Quantity = quantity });
    }

    /// <summary>Sets a line's note; a blank note removes it.</summary>
    public void SetNote(string key, string? note) =>
        Update(key, l => l with { Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim() });

    public void Remove(string key) => _lines.RemoveAll(l => l.Key == key);

    /// <summary>The quantity of a product across its lines, for its tile.</summary>
    public decimal QuantityOf(long productId) => _lines.Where(l => l.ProductId == productId).Sum(l => l.Quantity);

    /// <summary>
    /// The sums at a VAT rate (percent). The discount (the cashier's, the coupon's and the
    /// points') comes off the whole sale, so the VAT is that of the taxable lines' share of what
    /// is left.
    /// </summary>
    public CartTotals Totals(decimal vatRate)
    {
        var subtotal = _lines.Sum(l => l.Total);
        var discount = Math.Clamp(Discount + Promo.CouponAmount + Promo.LoyaltyRedeem, 0, subtotal);
        var taxable = _lines.Where(l => l.Taxable).Sum(l => l.Total);
        var share = subtotal == 0 ? 0 : (subtotal - discount) / subtotal;
        var tax = Math.Round(taxable * share * vatRate / (100 + vatRate), 2);
        return new CartTotals(subtotal, discount, tax, subtotal - discount);
    }

    /// <summary>The VAT in one line at the rate, before the sale's discount.</summary>
    public static decimal LineTax(CartLine line, decimal vatRate) =>
        line.Taxable ? Math.Round(line.Total * vatRate / (100 + vatRate), 2) : 0;

    /// <summary>Puts back a line as it was held.</summary>
    internal void Restore(CartLine line) => _lines.Add(line);

    private CartLine Append(CartLine line)
    {
        _lines.Add(line);
        return line;
    }

    private void Update(string key, Func<CartLine, CartLine> change)
    {
        var index = _lines.FindIndex(l => l.Key == key);
        if (index >= 0) _lines[index] = change(_lines[index]);
    }

    private static string NewKey() => Guid.NewGuid().ToString("N");
}
