using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TellaVia.App.Localization;
using TellaVia.Core.Sales;

namespace TellaVia.App.Views.Sales.Modals;

/// <summary>One held cart’s summary row for the list.</summary>
public sealed class HeldRow
{
    public long LocalId { get; init; }
    public string Label { get; init; } = "";
    public string Meta { get; init; } = "";
    public string TotalText { get; init; } = "";
}

/// <summary>
/// The list of held carts for this store and user: pick one to recall, or delete one. Raises RecallRequested
/// with the cart’s LocalId.
/// </summary>
public partial class HeldCarts : UserControl
{
    private readonly long _storeId;
    private readonly long _userId;
    private readonly string _currency;

    public HeldCarts(long storeId, long userId, string currency)
    {
        InitializeComponent();
        _storeId = storeId;
        _userId = userId;
        _currency = currency;
        Reload();
    }

    /// <summary>Fired with the LocalId of the cart to recall.</summary>
    public event EventHandler<long>? RecallRequested;

    /// <summary>Fired when a delete has left the list empty.</summary>
    public event EventHandler? Emptied;

    /// <summary>Fired with the number of carts the service reported as dropped while listing.</summary>
    public event EventHandler<int>? Dropped;

    /// <summary>
    /// Loads the held carts, builds the row view-models, and toggles the Empty placeholder.
    /// Surfaces the dropped count via Dropped.
    /// </summary>
    public void Reload()
    {
        // The service may drop carts while listing; the count comes back through the out parameter
        // and is reported only after the rows and placeholder are updated.
        IReadOnlyList<HeldCartInfo> list = HeldCartService.List(_storeId, _userId, out int dropped);
        Rows.ItemsSource = list.Select(r => new HeldRow
        {
            LocalId = r.LocalId,
            Label = r.Label,
            Meta = r.LineCount.ToString(CultureInfo.InvariantCulture) + " " + L.Instance["sales.lines"]
                + "  ·  " + r.CreatedAt.ToString("HH:mm", CultureInfo.InvariantCulture),
            TotalText = r.Total.ToString("N2", CultureInfo.InvariantCulture)
                + (_currency.Length > 0 ? " " + _currency : "")
        }).ToList();

        // The placeholder sits over the list in the same grid cell, so it is shown only when there
        // are no rows.
        EmptyText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (dropped > 0)
        {
            Dropped?.Invoke(this, dropped);
        }
    }

    /// <summary>Recalls the cart whose row button was pressed (passed in the Tag).</summary>
    private void Recall_Click(object sender, RoutedEventArgs e)
    {
        // The Tag is bound to LocalId in the row template; a sender that is not a button, or a Tag
        // that is not a long, is ignored.
        if (sender is Button b && b.Tag is long localId)
        {
            RecallRequested?.Invoke(this, localId);
        }
    }

    /// <summary>Deletes the cart whose row button was pressed, then refreshes the list.</summary>
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not long localId)
        {
            return;
        }
        HeldCartService.Delete(localId);
        // Reload runs before the empty check, so the count reflects the list after the delete.
        Reload();
        // Emptied fires only after a delete, never on the first load of an empty list.
        if (Rows.Items.Count == 0)
        {
            Emptied?.Invoke(this, EventArgs.Empty);
        }
    }
}
