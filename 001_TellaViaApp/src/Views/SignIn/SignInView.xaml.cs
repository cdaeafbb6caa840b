using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using TellaVia.App.Localization;
using TellaVia.App.Theming;
using TellaVia.Core.Auth;
using TellaVia.Core.Data;

namespace TellaVia.App.Views.SignIn;

/// <summary>
/// Signing in at the start: e-mail and password through the platform, or the PIN of the user
/// who last set one up on this till.
/// </summary>
public partial class SignInView : UserControl
{
    private readonly long _quickUserId;

    /// <summary>Raised once a user is signed in; true when through the platform.</summary>
    public event EventHandler<bool>? SignedIn;

    public SignInView()
    {
        InitializeComponent();
        EmailBox.Text = AppPrefs.Current.RememberedEmail ?? "";
        using (var db = PosDatabase.Open())
        {
            var quick = db.PosUsers.AsNoTracking().FirstOrDefault(u => u.Id == AppPrefs.Current.LastQuickUserId);
            if (quick?.PinHash is { Length: > 0 })
            {
                _quickUserId = quick.Id;
                PinUser.Text = L.Instance.T("signin.pin_as", ("name", quick.Name));
                PinPanel.Visibility = Visibility.Visible;
            }
        }
        Loaded += (_, _) => (_quickUserId > 0 ? PinBox : EmailBox.Text.Length > 0 ? PasswordBox : (IInputElement)EmailBox).Focus();
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        SignInButton.IsEnabled = false;
        ErrorText.Text = "";
        var result = await Session.SignInAsync(EmailBox.Text, PasswordBox.Password);
        SignInButton.IsEnabled = true;
        if (!result.Ok)
        {
            ErrorText.Text = string.IsNullOrWhiteSpace(result.Error) ? L.Instance["signin.failed"] : result.Error;
            return;
        }
        AppPrefs.Current.RememberedEmail = EmailBox.Text.Trim();
        AppPrefs.Current.Save();
        SignedIn?.Invoke(this, true);
    }

    private void Pin_Click(object sender, RoutedEventArgs e)
    {
        if (Session.SignInWithPin(_quickUserId, PinBox.Password))
        {
            SignedIn?.Invoke(this, false);
            return;
        }
        PinBox.Clear();
        ErrorText.Text = L.Instance["signin.pin_wrong"];
    }

    private void Password_KeyDown(object sender, KeyEventArgs e)
    {
        // The disabled button marks a sign-in that is running; Enter waits for it too.
        if (e.Key == Key.Enter && SignInButton.IsEnabled) SignIn_Click(sender, e);
    }

    private void Pin_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Pin_Click(sender, e);
    }
}
