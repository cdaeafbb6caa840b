/*
 * Rings up a one-off line from a name, price, quantity and taxable flag. Allowed filters each
 * typed character in the numeric boxes, and the properties parse the text when read. Enter raises
 * Confirmed, and Validate should run before the host reads the values.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;

using TellaVia.App.Localization;

namespace TellaVia.App.Views.Sales.Modals
{
    /// <summary>An item that rings up without touching the catalog — for one-off sales.</summary>
    public partial class ManualItem : UserControl
    {
        /// <summary>
        /// This also matches partial input such as "", "12." and ".5", with up to four decimals. A
        /// minus sign, a second dot or a fifth decimal fails.
        /// </summary>
        private static readonly Regex Allowed = new(@"^\d*\.?\d{0,4}$", RegexOptions.Compiled);

        public event EventHandler? Confirmed;

        public ManualItem(bool storeChargesTax)
        {
            InitializeComponent();
            TaxHint.Text = storeChargesTax ? L.Instance["sales.manual_tax_hint"] : L.Instance["sales.manual_tax_off_hint"];
            TaxableBox.IsEnabled = storeChargesTax;
        }

        public TextBox FirstField => NameBox;
        public string ItemName => NameBox.Text.Trim();
        public bool Taxable => TaxableBox.IsChecked == true;
        public decimal Price => Parse(PriceBox.Text);
        /// <summary>
        /// A blank, unparsable or zero quantity becomes 1; for example, "0" gives 1.
        /// </summary>
        public decimal Quantity { get { var q = Parse(QtyBox.Text); return q < 0.0001m ? 1m : q; } }

        /// <summary>Validates the shape of the input and shows the failure inline.</summary>
        public bool Validate()
        {
            // Parse never returns a negative, so an unparsable price reads as 0 and passes this
            // check. Only an empty name fails it.
            bool ok = ItemName.Length > 0 && Price >= 0;
            ErrorText.Text = ok ? "" : L.Instance["sales.manual_invalid"];
            ErrorText.Visibility = ok ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            if (!ok) NameBox.Focus();
            return ok;
        }

        private static decimal Parse(string? t)
            => decimal.TryParse((t ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) && d >= 0 ? d : 0m;

        private void Field_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { Confirmed?.Invoke(this, EventArgs.Empty); e.Handled = true; }
        }

        private void Numeric_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox tb) return;
            // Builds the text as it would read once this input replaces the selection, so the
            // match judges the whole result.
            string prospective = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength).Insert(tb.SelectionStart, e.Text);
            e.Handled = !Allowed.IsMatch(prospective);
        }
    }
}
