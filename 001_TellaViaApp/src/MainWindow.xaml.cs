using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TellaVia.App.Controls;
using TellaVia.App.Localization;
using TellaVia.App.Theming;
using TellaVia.App.Views.Cashier;
using TellaVia.App.Views.Dashboard;
using TellaVia.App.Views.Sales;
using TellaVia.App.Views.Settings;
using TellaVia.App.Views.SignIn;
using TellaVia.Core.Api;
using TellaVia.Core.Auth;
using TellaVia.Core.Sync;

namespace TellaVia.App;

/// <summary>
/// The shell: the navigation rail, the page beside it, the modal layer and the toasts. A page is
/// kept as the way to build it, so a language switch rebuilds it in the new language.
/// </summary>
public partial class MainWindow : Window
{
    private Func<FrameworkElement> _page;

    /// <summary>The sale screen is kept while the user is signed in, so leaving it keeps the cart.</summary>
    private SaleScreen? _sale;

    public MainWindow()
    {
        InitializeComponent();
        ModalService.Layer = Modals;
        Notify.Area = Toasts;
        ApplyUiScale();
        _page = Session.Current() is null ? SignIn : Dashboard;
        L.Instance.LanguageChanged += (_, _) => Relabel();
        Relabel();
    }

    /// <summary>Applies the interface size from the prefs to the whole window.</summary>
    public void ApplyUiScale() =>
        Root.LayoutTransform = new ScaleTransform(AppPrefs.Current.Scale, AppPrefs.Current.Scale);

    private void Relabel()
    {
        FlowDirection = L.Instance.Flow;
        Nav.Visibility = Session.Current() is null ? Visibility.Collapsed : Visibility.Visible;
        Nav.Children.Clear();
        NavItem("nav.dashboard", () => Show(Dashboard));
        NavItem("nav.sale", () => Show(() => _sale ??= new SaleScreen()));
        NavItem("cashier.title", () => Show(() => new CashierDrawerView()));
        NavItem("settings.index_title", () => Show(SettingsIndex));
        NavItem("nav.sign_out", SignOut);
        Page.Content = _page();
    }

    private void NavItem(string key, Action open)
    {
        var item = new Button
        {
            Content = new TextBlock { Text = L.Instance[key], TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center },
            Style = (Style)FindResource("Btn.Ghost"),
            Margin = new Thickness(0, 0, 0, 6),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        item.Click += (_, _) => open();
        Nav.Children.Add(item);
    }

    private void Show(Func<FrameworkElement> page)
    {
        ModalService.CloseTop();
        _page = page;
        // The rail shows once somebody is signed in.
        Nav.Visibility = Session.Current() is null ? Visibility.Collapsed : Visibility.Visible;
        Page.Content = page();
    }

    /// <summary>Where a breadcrumb level leads: 0 the dashboard, 1 the settings index.</summary>
    private void Up(int level) => Show(level == 0 ? Dashboard : SettingsIndex);

    private FrameworkElement SignIn()
    {
        var view = new SignInView();
        view.SignedIn += (_, throughPlatform) =>
        {
            Show(Dashboard);
            if (throughPlatform) _ = SyncAsync();
        };
        return view;
    }

    /// <summary>A sign-in through the platform brings the branch's data right away.</summary>
    private static async Task SyncAsync()
    {
        if (Session.Current()?.ApiToken is not { Length: > 0 } token) return;
        var (storeId, branchId) = DeviceScope.Resolve();
        using var api = new AlvirelApi { Token = token };
        foreach (var group in new[] { 1, 2, 3 })
        {
            var result = await new SyncService(api).SyncGroupAsync(group, storeId, branchId);
            if (result.Ok) continue;
            Notify.Warn(result.Message ?? "");
            return;
        }
    }

    /// <summary>Ends the session, so the next cashier signs in (by PIN, when they set one up).</summary>
    private void SignOut()
    {
        Session.SignOut();
        _sale = null;
        Show(SignIn);
    }

    private FrameworkElement Dashboard()
    {
        var view = new DashboardView();
        view.QuickLoginRequested += (_, _) => SetUpPin(view);
        return view;
    }

    /// <summary>The quick-login PIN set-up the dashboard's banner asks for.</summary>
    private static void SetUpPin(DashboardView dashboard)
    {
        var setup = new PinSetup();
        var save = new Button { Content = L.Instance["pin.save"], Style = (Style)Application.Current.FindResource("Btn.Primary") };
        var shell = ModalService.Open(new ModalShell
        {
            Content = setup, TitleKey = "pin.title", Size = ModalSize.Sm, Footer = save, InitialFocus = setup.FirstField,
        });
        save.Click += (_, _) =>
        {
            if (!setup.Save()) return;
            shell.Close();
            dashboard.Reload();
            Notify.Success(L.Instance["pin.saved"]);
        };
    }

    private FrameworkElement SettingsIndex()
    {
        var crumb = new Breadcrumb { Margin = new Thickness(0, 0, 0, 16) };
        crumb.Set(L.Instance["nav.dashboard"], L.Instance["settings.index_title"]);
        crumb.Navigated += (_, level) => Up(level);
        var sections = new WrapPanel();
        Section(sections, "settings.appearance_title", () => Wired(new AppearanceView(), (v, up) => v.NavigateUp += up));
        Section(sections, "settings.cashier_type_title", () => Wired(new CashierTypeView(), (v, up) => v.NavigateUp += up));
        Section(sections, "settings.kitchen_title", () => Wired(new KitchenSectionsView(), (v, up) => v.NavigateUp += up));
        Section(sections, "settings.sync_title", () => Wired(new SyncView(), (v, up) => v.NavigateUp += up));
        Section(sections, "settings.about_title", () => Wired(new AboutView(), (v, up) => v.NavigateUp += up));
        var page = new StackPanel { Margin = new Thickness(24) };
        page.Children.Add(crumb);
        page.Children.Add(sections);
        return page;
    }

    /// <summary>A settings page whose breadcrumb leads back through <see cref="Up"/>.</summary>
    private T Wired<T>(T view, Action<T, EventHandler<int>> navigateUp) where T : FrameworkElement
    {
        navigateUp(view, (_, level) => Up(level));
        return view;
    }

    private void Section(Panel sections, string titleKey, Func<FrameworkElement> open)
    {
        var card = new Button
        {
            Content = L.Instance[titleKey],
            Style = (Style)FindResource("Btn.Outline"),
            Width = 220,
            Height = 72,
            Margin = new Thickness(0, 0, 12, 12),
        };
        card.Click += (_, _) => Show(open);
        sections.Children.Add(card);
    }
}
