/*
 * Shows a store's invoices in a searchable list that grows by pages. Typing restarts a short
 * debounce timer, and each tick runs Reload, which clears all state and calls LoadPage. LoadPage
 * appends the next page from InvoiceService. On the first page after each reload it also merges in
 * cached printed invoices that the local database does not know. Row clicks use the _cached map
 * filled there to choose between showing the reprint sheet and raising OpenRequested.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using TellaVia.App.Localization;
using TellaVia.App.Printing;
using TellaVia.Core.Api;
using TellaVia.Core.Data;
using TellaVia.Core.Sales;
using TellaVia.Core.Sync;

namespace TellaVia.App.Views.Sales.Modals;

/// <summary>
/// Searchable, paged list of the store's invoices. A row that came from the
/// local print cache opens the reprint sheet (IssueSuccess); any other row
/// raises <see cref="OpenRequested"/>.
/// </summary>
public partial class RecentInvoices : UserControl
{
    /// <summary>
    /// Page size passed to InvoiceService.Recent. For a total of 30, successive loads bring _loaded
    /// to 12, 24 and then 30, and the More button is hidden after that.
    /// </summary>
    private const int PageSize = 12;
    private readonly string _currency;
    private readonly DispatcherTimer _debounce = new()
    {
        Interval = TimeSpan.FromMilliseconds(280),
    };
    private readonly List<InvoiceRowVm> _rows = [];
    /// <summary>
    /// Cached headers keyed by their "server:"-prefixed row id, so Row_Click can tell cache rows
    /// from database rows.
    /// </summary>
    private readonly Dictionary<string, PrintInvoiceHeader> _cached = [];
    /// <summary>
    /// Offset for the next page, counting only rows returned by the service and never cache rows.
    /// </summary>
    private int _loaded;
    private int _total;
    /// <summary>
    /// Set once cache rows have been merged, so later pages do not add them again; Reload clears
    /// it.
    /// </summary>
    private bool _cachedLoaded;

    public RecentInvoices(string currency)
    {
        InitializeComponent();
        _currency = currency;
        _debounce.Tick += (_, _) =>
        {
            // Stopped first so one pause in typing causes exactly one reload rather than one per
            // interval.
            _debounce.Stop();
            Reload();
        };
        Loaded += (_, _) => Reload();
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Restarting on every keystroke delays the reload until input has been idle for 280 ms.
        _debounce.Stop();
        _debounce.Start();
    }

    private void Reload()
    {
        _rows.Clear();
        _loaded = 0;
        _cachedLoaded = false;
        _cached.Clear();
        LoadPage();
    }

    private void More_Click(object sender, RoutedEventArgs e) => LoadPage();

    private async void Row_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string uuid })
            return;
        // Only cache-only rows are in this map; their ids start with "server:" and cannot match a
        // database uuid.
        if (_cached.TryGetValue(uuid, out var printed))
        {
            await IssueSuccess.ShowAsync(Core.Sales.IssuedDocument.FromServer(printed), false, null);
            return;
        }
        OpenRequested?.Invoke(this, uuid);
    }

    public event EventHandler<string>? OpenRequested;

    private void LoadPage()
    {
        var (rows, total) = InvoiceService.Recent(SearchBox.Text, _loaded, PageSize);
        _total = total;
        _loaded += rows.Count;
        _rows.AddRange(rows.Select(Map));

        if (!_cachedLoaded)
        {
            _cachedLoaded = true;
            // Cached invoices that the local database has no row for are
            // listed as well, keyed by their server id.
            using var db = PosDatabase.Open();
            var (store, branch) = DeviceScope.Resolve();
            // Both local and server uuids are collected, so a cached invoice matching either one
            // counts as already listed. A null server uuid becomes an empty string here.
            var onDb = db.Invoices.AsNoTracking()
                .Where(i => i.StoreId == store && i.BranchId == branch)
                .Select(i => new { i.LocalUuid, i.ServerUuid })
                .ToList()
                .SelectMany(i => new[] { i.LocalUuid, i.ServerUuid ?? "" })
                .ToHashSet(StringComparer.Ordinal);
            foreach (var inv in InvoiceDocuments.Repository().CachedInvoices())
            {
                if (onDb.Contains(inv.Uuid))
                    continue;
                // The same search text is applied locally, matching number or customer
                // case-insensitively, because these rows bypass the service query.
                var search = SearchBox.Text.Trim();
                if (search.Length > 0
                    && !inv.Number.Contains(search, StringComparison.OrdinalIgnoreCase)
                    && !(inv.Customer ?? "").Contains(search, StringComparison.OrdinalIgnoreCase))
                    continue;
                var uuid = "server:" + inv.Id.ToString(CultureInfo.InvariantCulture);
                _cached[uuid] = inv;
                _rows.Add(new InvoiceRowVm
                {
                    Uuid = uuid,
                    At = inv.CreatedAt?.UtcDateTime ?? DateTime.MinValue,
                    Number = inv.Number,
                    Time = inv.CreatedAt?.ToLocalTime()
                               .ToString("HH:mm", CultureInfo.InvariantCulture) ?? "—",
                    Customer = string.IsNullOrWhiteSpace(inv.Customer)
                        ? L.Instance["sales.customer_none"] : inv.Customer!,
                    Total = inv.Amount.ToString("N2", CultureInfo.InvariantCulture) + " " + _currency,
                    StatusText = L.Instance["sales.sync_synced"],
                    StatusBg = Res("Brush.SuccessSoft"),
                    StatusInk = Res("Brush.SuccessInk"),
                });
            }
        }

        // Merges cache rows into date order, newest first, across all pages loaded so far.
        var rows2 = _rows.OrderByDescending(r => r.At).ToArray();
        _rows.Clear();
        _rows.AddRange(rows2);
        // Clearing ItemsSource first makes the list redraw, because a plain List raises no change
        // notifications.
        Rows.ItemsSource = null;
        Rows.ItemsSource = _rows;
        EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        MoreBtn.Visibility = _loaded < _total ? Visibility.Visible : Visibility.Collapsed;
    }

    private InvoiceRowVm Map(InvoiceService.RecentRow r)
    {
        // Any status other than the three named values is shown as queued.
        var (key, bg, ink) = r.Status switch
        {
            "synced" => ("sales.sync_synced", "Brush.SuccessSoft", "Brush.SuccessInk"),
            "syncing" => ("sales.sync_syncing", "Brush.BrandSoft", "Brush.BrandInk"),
            "failed" => ("sales.sync_failed", "Brush.DangerSoft", "Brush.DangerInk"),
            _ => ("sales.sync_queued", "Brush.WarnSoft", "Brush.WarnInk"),
        };
        // Types 2 and 16 get the quote or draft label appended to the number; other types get
        // none.
        var suffix = r.InvoiceType switch
        {
            2 => "  · " + L.Instance["sales.type_quote"],
            16 => "  · " + L.Instance["sales.type_draft"],
            _ => "",
        };
        return new InvoiceRowVm
        {
            Uuid = r.Uuid,
            At = r.At,
            Number = r.Number + suffix,
            Time = r.At.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture),
            Customer = string.IsNullOrWhiteSpace(r.Customer)
                ? L.Instance["sales.customer_none"] : r.Customer!,
            Total = r.Total.ToString("N2", CultureInfo.InvariantCulture)
                    + (_currency.Length > 0 ? " " + _currency : ""),
            StatusText = L.Instance[key],
            StatusBg = Res(bg),
            StatusInk = Res(ink),
        };
    }

    /// <summary>
    /// Falls back to gray when the key is missing or is not a brush.
    /// </summary>
    private System.Windows.Media.Brush Res(string key) =>
        TryFindResource(key) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
}
