using System.Windows.Controls;
using TellaVia.App.Localization;
using TellaVia.App.Theming;
using TellaVia.Core.Auth;

namespace TellaVia.App.Views.SignIn;

/// <summary>Sets the signed-in user's PIN, so the next start offers them quick sign-in.</summary>
public partial class PinSetup : UserControl
{
    public PinSetup() => InitializeComponent();

    public PasswordBox FirstField => PinBox;

    /// <summary>Saves a PIN of 4 to 8 digits typed twice alike; false after showing why not.</summary>
    public bool Save()
    {
        var pin = PinBox.Password;
        if (pin.Length is < 4 or > 8 || !pin.All(char.IsAsciiDigit))
        {
            ErrorText.Text = L.Instance["pin.invalid"];
            return false;
        }
        if (pin != ConfirmBox.Password)
        {
            ErrorText.Text = L.Instance["pin.mismatch"];
            return false;
        }
        Session.SetPin(pin);
        AppPrefs.Current.LastQuickUserId = Session.UserId;
        AppPrefs.Current.Save();
        return true;
    }
}
