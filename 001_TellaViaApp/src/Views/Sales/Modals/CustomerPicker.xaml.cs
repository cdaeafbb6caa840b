/*
 * A sales-screen control for finding and picking a customer: typing restarts a 180 ms timer, and
 * when it fires, trimmed text of two or more characters is searched through CustomerService for
 * the store and shown as rows. Arrow keys, hover, Enter and clicks move or use one shared
 * selection and raise Picked with the row's id, name and phone. When a search finds nothing, an
 * inline form pre-filled from the query can create the customer through the API, which also raises
 * Picked on success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TellaVia.App.Localization;
using TellaVia.Core.Api;
using TellaVia.Core.Sales;

namespace TellaVia.App.Views.Sales.Modals
{
    public partial class CustomerPicker : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// For list picks the CustomerHit carries only Id, Name and Phone; after a create it is the
        /// object the service returned.
        /// </summary>
        public event EventHandler<CustomerHit>? Picked;

        private readonly long _storeId;
        /// <summary>
        /// Invoked on each create attempt, so a null result, treated as offline, is checked at
        /// click time.
        /// </summary>
        private readonly Func<AlvirelApi?> _api;
        private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(180) };
        /// <summary>
        /// True only once Run has filled the list for the current text; each edit clears it so the
        /// not-found hint never reflects stale results.
        /// </summary>
        private bool _searched;
        /// <summary>
        /// Blocks a second create while one is awaited, e.g. Enter in a field followed by a click.
        /// </summary>
        private bool _busy;

        public CustomerPicker(long storeId, Func<AlvirelApi?> api)
        {
            InitializeComponent();
            _storeId = storeId;
            _api = api;
            // Stopping inside Tick makes the timer one-shot, so Run happens once per pause in
            // typing.
            _debounce.Tick += (_, _) => { _debounce.Stop(); Run(); };
            Loaded += (_, _) => UpdateHint();
        }

        public TextBox FirstField => CustSearchBox;

        // ---- Search --------------------------------------------------------

        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            CustSearchHint.Visibility = CustSearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            _searched = false;
            CreateBox.Visibility = Visibility.Collapsed;
            _debounce.Stop();
            _debounce.Start();   // trailing debounce — restart on every keystroke
        }

        private void Run()
        {
            string q = CustSearchBox.Text.Trim();
            // Short queries clear the list instead of searching: "a" shows the two-character hint,
            // empty text the general hint.
            if (q.Length < 2)
            {
                Results.ItemsSource = null;
                UpdateHint();
                return;
            }

            IReadOnlyList<CustomerHit> hits = CustomerService.Search(q, _storeId);
            // A balance of 1234.5 shows as "1,234.50"; HasBalance is also true for negative
            // balances, while points must be positive to show.
            Results.ItemsSource = hits.Select(h => new CustomerRow
            {
                Id = h.Id,
                Name = h.Name,
                Phone = h.Phone,
                HasBalance = h.Balance != 0m,
                BalanceText = h.Balance.ToString("N2", CultureInfo.InvariantCulture),
                HasPoints = h.Points > 0,
                PointsText = h.Points.ToString(CultureInfo.InvariantCulture) + " ★"
            }).ToList();
            _searched = true;

            // Preselecting the first row lets Enter pick it straight away.
            if (hits.Count > 0) Results.SelectedIndex = 0;
            UpdateHint();

            if (hits.Count == 0) OfferCreate(q);
        }

        private void UpdateHint()
        {
            string q = CustSearchBox.Text.Trim();
            // Arms are tried in order: empty text, then one character, then not-found only after a
            // search with no rows; otherwise the hint is hidden.
            HintText.Text = q.Length switch
            {
                < 2 when q.Length == 0 => L.Instance["sales.customer_hint"],
                < 2 => L.Instance["sales.search_min_2"],
                _ when _searched && Results.Items.Count == 0 => L.Instance["sales.customer_not_found"],
                _ => ""
            };
            HintText.Visibility = HintText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        // Inline create-customer form, pre-filled from the search text.
        private void OfferCreate(string query)
        {
            // An all-digit query such as "5551234" pre-fills the phone, anything else the name.
            bool digits = query.All(char.IsDigit);
            NewName.Text = digits ? "" : query;
            NewPhone.Text = digits ? query : "";
            CreateError.Visibility = Visibility.Collapsed;
            CreateBox.Visibility = Visibility.Visible;
        }

        // ---- List & picking ------------------------------------------------

        private void Search_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            int n = Results.Items.Count;
            switch (e.Key)
            {
                case Key.Up when n > 0:
                    // Adding n before the modulo wraps upward from the first row to the last, e.g.
                    // index 0 of 3 becomes 2.
                    Results.SelectedIndex = (Results.SelectedIndex - 1 + n) % n;
                    Results.ScrollIntoView(Results.SelectedItem);
                    e.Handled = true;
                    break;
                case Key.Down when n > 0:
                    // Wraps downward from the last row to the first, e.g. index 2 of 3 becomes 0.
                    Results.SelectedIndex = (Results.SelectedIndex + 1) % n;
                    Results.ScrollIntoView(Results.SelectedItem);
                    e.Handled = true;
                    break;
                // Enter is only consumed when a row is selected.
                case Key.Enter when Results.SelectedItem is CustomerRow row:
                    Pick(row);
                    e.Handled = true;
                    break;
            }
        }

        private void Row_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover selects the row so mouse and keyboard share one selection.
            if (sender is ListBoxItem item) item.IsSelected = true;
        }

        private void Results_SelectionChanged(object sender, SelectionChangedEventArgs e) { }

        private void Row_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ListBoxItem { DataContext: CustomerRow row }) return;
            Pick(row);
            e.Handled = true;
        }

        private void Pick(CustomerRow row) =>
            Picked?.Invoke(this, new CustomerHit { Id = row.Id, Name = row.Name, Phone = row.Phone });

        private void Create_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Reuses the click handler so Enter passes through the same busy, online and
            // required-field checks.
            Create_Click(sender, e);
            e.Handled = true;
        }

        private async void Create_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var api = _api();
            if (api is null)
            {
                ShowError(L.Instance["sales.customer_needs_online"]);
                return;
            }

            string name = NewName.Text.Trim();
            string phone = NewPhone.Text.Trim();
            if (name.Length == 0 || phone.Length == 0)
            {
                ShowError(L.Instance["sales.customer_required"]);
                return;
            }

            _busy = true;
            CreateBtn.IsEnabled = false;
            CreateError.Visibility = Visibility.Collapsed;
            // While awaiting, _busy and the disabled button stop re-entry; both are reset before
            // the result is checked.
            var result = await CustomerService.CreateAsync(api, name, phone, _storeId);
            _busy = false;
            CreateBtn.IsEnabled = true;

            if (!result.Ok || result.Customer is null)
            {
                // The service's own error text wins; a blank one falls back to the localized
                // message.
                ShowError(string.IsNullOrWhiteSpace(result.Error)
                    ? L.Instance["sales.customer_create_failed"]
                    : result.Error);
                return;
            }
            Picked?.Invoke(this, result.Customer); // the quick-created row
        }

        private void ShowError(string message)
        {
            CreateError.Text = message;
            CreateError.Visibility = Visibility.Visible;
        }
    }
}
