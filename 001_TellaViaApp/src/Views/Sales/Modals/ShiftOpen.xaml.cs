/*
 * Provides the amount entry for opening a sales shift. Keystrokes are filtered to a plain decimal
 * with at most two fractional digits, and Amount parses the box into a non-negative value.
 * ShowResume switches the view to resuming with parked cash, and ShowError shows an inline
 * message.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using TellaVia.App.Localization;

namespace TellaVia.App.Views.Sales.Modals;

public partial class ShiftOpen : UserControl
{
    public ShiftOpen() => InitializeComponent();

    public TextBox AmountBox => StartAmountBox;

    /// <summary>
    /// Accepts digits with one optional point and up to two decimals, e.g. "12.50" or "12."; an
    /// empty string also matches so the box can be cleared.
    /// </summary>
    private static readonly Regex Allowed = new(@"^\d*\.?\d{0,2}$", RegexOptions.Compiled);

    public void ShowResume(decimal parkedCash, string currency)
    {
        HintText.Text = L.Instance["sales.resume_hint"];
        AmountLabel.Text = L.Instance["sales.opening_count"];
        // Formatted as N2 in invariant culture, e.g. 1234.5 as "1,234.50", with the currency
        // appended only when it is non-empty.
        ParkedCashText.Text = parkedCash.ToString("N2", CultureInfo.InvariantCulture) + (currency.Length > 0 ? " " + currency : "");
        ParkedBox.Visibility = System.Windows.Visibility.Visible;
        StartAmountBox.Text = "";
    }

    private void Numeric_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox box) return;
        // Tests the text as it would be after the typed input replaces the selection, e.g. "12.3"
        // with "4" typed at the end gives "12.34".
        string next = box.Text.Remove(box.SelectionStart, box.SelectionLength).Insert(box.SelectionStart, e.Text);
        e.Handled = !Allowed.IsMatch(next);
    }

    /// <summary>
    /// Text that cannot be parsed or is negative, such as a lone ".", yields 0.
    /// </summary>
    public decimal Amount => decimal.TryParse(StartAmountBox.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : 0m;

    public void ShowError(string message)
    {
        ErrorText.Text = message ?? "";
        // A null or empty message hides the error line.
        ErrorText.Visibility = string.IsNullOrEmpty(message) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }
}
