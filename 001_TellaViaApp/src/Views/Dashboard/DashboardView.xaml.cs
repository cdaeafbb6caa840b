/*
 * Drives a dashboard page that pairs a live clock, a platform link and a QR image with a monthly
 * task planner for the signed-in user. Loaded subscribes to language and theme changes, starts the
 * clock and calls Reload. Reload refreshes the clock, column layout, breadcrumb, quick-login
 * banner and task list. Nearly every user action changes view state such as _filter, _month,
 * _linked or the search text, then calls Render. Render reads tasks from TaskService, filters
 * them, and maps each one through Map to a row model. Brushes for those rows come from the current
 * theme via Res.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TellaVia.App.Controls;
using TellaVia.App.Localization;
using TellaVia.App.Theming;
using TellaVia.App.Views.Sales.Modals;
using TellaVia.Core.Auth;
using TellaVia.Core.Sales;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Sync;
using TellaVia.Core.Tasks;

namespace TellaVia.App.Views.Dashboard
{
    /// <summary>Dashboard — clock + platform link on the info column, task planner in the other column.</summary>
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// Fires four times a second so the second hand and colon stay close to real time.
        /// </summary>
        private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(250) };
        /// <summary>
        /// Used as a one-shot debounce: Search_Changed restarts it and its Tick stops it before
        /// rendering.
        /// </summary>
        private readonly DispatcherTimer _search = new() { Interval = TimeSpan.FromMilliseconds(250) };
        /// <summary>
        /// Holds the Tag of the checked filter radio button. Render matches "open", "done" and
        /// "overdue", and any other value shows every task.
        /// </summary>
        private string _filter = "all";
        /// <summary>
        /// Only the year and month matter here. DateOnly.AddMonths clamps the day, so stepping
        /// forward from a 31st lands on a 30th without affecting which month is shown.
        /// </summary>
        private DateOnly _month = DateOnly.FromDateTime(DateTime.Today);

        public DashboardView()
        {
            InitializeComponent();
            _clock.Tick += (_, _) => UpdateClock();
            _search.Tick += (_, _) => { _search.Stop(); Render(); };
            // Subscriptions are added on Loaded and removed on Unloaded so the static theme event
            // does not keep a reference to a view that is no longer shown.
            Loaded += (_, _) =>
            {
                L.Instance.LanguageChanged += LanguageChanged;
                ThemeManager.ThemeChanged += ThemeChanged;
                _clock.Start();
                Reload();
            };
            Unloaded += (_, _) =>
            {
                L.Instance.LanguageChanged -= LanguageChanged;
                ThemeManager.ThemeChanged -= ThemeChanged;
                _clock.Stop();
                _search.Stop();
            };
            // ToString(3) gives major.minor.build. When the version is null, only "v" is shown.
            VersionText.Text = "v" + typeof(App).Assembly.GetName().Version?.ToString(3);
            // With OnLoad caching, EndInit reads the whole stream, so disposing it at the end of
            // the constructor does not empty the image.
            using var stream = new MemoryStream(PairingService.QrPng("https://platform.example", 8));
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Freezing makes the bitmap immutable, so WPF does not need to track changes to it.
            bitmap.Freeze();
            PlatformQr.Source = bitmap;
            // Stays disabled until Title_TextChanged sees a non-blank title.
            AddBtn.IsEnabled = false;
        }

        /// <summary>
        /// Reload rather than Render, because the breadcrumb, clock names, column mirroring and
        /// banner all depend on the language.
        /// </summary>
        private void LanguageChanged(object? sender, EventArgs e) => Reload();
        // Swatches are brush references, so only the planner list
        // (its strike-through and due colours are C#) needs a pass.
        private void ThemeChanged(object? sender, EventArgs e) => Render();

        private void UpdateClock()
        {
            var now = DateTime.Now;
            // Western digits in both languages
            ClockHours.Text = now.ToString("HH", CultureInfo.InvariantCulture);
            ClockMinutes.Text = now.ToString("mm", CultureInfo.InvariantCulture);
            ClockSeconds.Text = now.ToString("ss", CultureInfo.InvariantCulture);
            // The colon dims on every other second
            ClockColon.Opacity = now.Second % 2 == 0 ? 1 : 0.4;
            // Each hour is 30°, each minute adds 0.5° and each second adds 1/120°. At 3:30:00 the
            // hour hand is at 90 + 15 = 105°.
            HourRotation.Angle = now.Hour % 12 * 30 + now.Minute * 0.5 + now.Second / 120.0;
            MinuteRotation.Angle = now.Minute * 6 + now.Second * 0.1;
            // Milliseconds smooth the sweep: at 15.5 s the hand is at 93°.
            SecondRotation.Angle = (now.Second + now.Millisecond / 1000.0) * 6;

            // ar-SA defaults to a non-Gregorian calendar, so it is forced to Gregorian. This keeps
            // the Arabic day and month names matching the same date the English view shows.
            var culture = new CultureInfo(L.Instance.Language == "ar" ? "ar-SA" : "en-US");
            culture.DateTimeFormat.Calendar = new GregorianCalendar();
            DayText.Text = now.ToString("dddd", culture);
            DateText.Text = now.ToString("dd MMMM yyyy", culture);
        }

        /// <summary>Mirrors the info and task columns with the reading direction and fits the summary grid to the width.</summary>
        private void Layout_Changed(object sender, SizeChangedEventArgs e) => ArrangeColumns();

        private void ArrangeColumns()
        {
            // Skips the pass while either column element is still unassigned.
            if (InfoColumn == null || TaskColumn == null) return;
            var rtl = L.Instance.Flow == FlowDirection.RightToLeft;
            Grid.SetColumn(InfoColumn, rtl ? 2 : 0);
            Grid.SetColumn(TaskColumn, rtl ? 0 : 2);
            // Width 1100 gives a 260 px side column, and 1100 − 260 − 24 = 816 leaves room for 4
            // summary columns. Width 800 gives 220 px, and 800 − 220 − 24 = 556 < 600, so only 2
            // columns.
            var side = PageLayout.ActualWidth < 1000 ? 220.0 : 260;
            PageLayout.ColumnDefinitions[rtl ? 2 : 0].Width = new GridLength(side);
            PageLayout.ColumnDefinitions[rtl ? 0 : 2].Width = new GridLength(1, GridUnitType.Star);
            SummaryGrid.Columns = PageLayout.ActualWidth - side - 24 < 600 ? 2 : 4;
        }

        private void Platform_Click(object sender, RoutedEventArgs e)
        {
            // Preview mode never launches an external process.
            if (App.PreviewDashboard) return;
            try
            {
                // UseShellExecute is required for a URL to open in the system's default handler.
                Process.Start(new ProcessStartInfo("https://platform.example") { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                App.Log("Platform link", ex);
                MessageBox.Show(L.Instance["home.platform_error"]);
            }
        }

        private void Search_Changed(object sender, TextChangedEventArgs e)
        {
            // Returns early until the hint element exists.
            if (SearchHint == null) return;
            SearchHint.Visibility = SearchBox.Text.Length == 0
                ? Visibility.Visible : Visibility.Collapsed;
            // Stop then Start resets the interval, so Render runs 250 ms after the last keystroke
            // instead of on each one.
            _search.Stop();
            _search.Start();
        }

        private void Filter_Checked(object sender, RoutedEventArgs e)
        {
            // The filter is stored even when Rows is not yet available, so the first later Render
            // uses it.
            if (sender is RadioButton { Tag: string tag }) _filter = tag;
            if (Rows != null) Render();
        }

        private void DueShortcut_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: string days })
            {
                // The button's Tag is a day offset: "7" yields today plus seven days in yyyy-MM-dd
                // form. A non-numeric Tag would make int.Parse throw.
                DueBox.Text = DateOnly.FromDateTime(DateTime.Today)
                    .AddDays(int.Parse(days, CultureInfo.InvariantCulture))
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }

        private void CurrentMonth_Click(object sender, RoutedEventArgs e)
        {
            _month = DateOnly.FromDateTime(DateTime.Today);
            Render();
        }

        public void Reload()
        {
            UpdateClock();
            ArrangeColumns();
            Crumb.Set(L.Instance["nav.dashboard"]);
            // Only fills an empty box, so a date the user already typed survives a language
            // reload.
            if (DueBox.Text.Length == 0) DueBox.Text = TaskService.Today();
            RenderBanner();
            Render();
        }

        private void RenderBanner()
        {
            // The banner invites a signed-in user with neither a PIN nor a
            // pattern on file to set up quick login.
            var user = Session.Current();
            // True only when a user is signed in and both the PIN and pattern hashes are null or
            // empty.
            var canQuickLogin = user is { PinHash: null or "", PatternHash: null or "" };
            QuickBanner.Visibility = canQuickLogin && !AppPrefs.Current.QuickBannerDismissed
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Opens the quick-login modal through the shell.</summary>
        public event EventHandler? QuickLoginRequested;

        private void QuickGo_Click(object sender, RoutedEventArgs e)
            => QuickLoginRequested?.Invoke(this, EventArgs.Empty);

        private void QuickDismiss_Click(object sender, RoutedEventArgs e)
        {
            AppPrefs.Current.QuickBannerDismissed = true;
            // The dismissal applies in preview mode too, but it is saved only outside preview.
            if (!App.PreviewDashboard) AppPrefs.Current.Save();
            QuickBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>The linked platform customer — carried into the next task.</summary>
        private CustomerHit? _linked;

        private void LinkCustomer_Click(object sender, RoutedEventArgs e)
        {
            var (companyId, _) = DeviceScope.Resolve();
            // The factory reads the session each time it is called, and returns null when there is
            // no API token.
            var picker = new CustomerPicker(companyId, () =>
            {
                var u = Session.Current();
                return string.IsNullOrEmpty(u?.ApiToken) ? null : new TellaVia.Core.Api.AlvirelApi { Token = u.ApiToken };
            });
            var shell = ModalService.Open(picker, "sales.customer", ModalSize.Sm);
            // Picking a customer stores it for the next Add, shows the chip, closes the modal
            // shell and returns focus to the title box.
            picker.Picked += (_, customer) =>
            {
                _linked = customer;
                LinkedText.Text = customer.Name;
                LinkedChip.Visibility = Visibility.Visible;
                shell.Close();
                TitleBox.Focus();
            };
        }

        private void ClearCustomer_Click(object sender, RoutedEventArgs e)
        {
            _linked = null;
            LinkedChip.Visibility = Visibility.Collapsed;
        }

        private long? UserId => Session.Current()?.Id;

        private void Render()
        {
            MonthText.Text = _month.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            // With no signed-in user, the list is cleared, the empty panel is shown and all four
            // counters become dashes.
            if (UserId is not { } user)
            {
                Rows.ItemsSource = null;
                EmptyPanel.Visibility = Visibility.Visible;
                OverdueText.Text = TodayText.Text = DoneText.Text = OpenText.Text = "—";
                return;
            }
            var summary = TaskService.Summary(user);
            OverdueText.Text = summary.Overdue.ToString(CultureInfo.InvariantCulture);
            TodayText.Text = summary.Today.ToString(CultureInfo.InvariantCulture);
            DoneText.Text = summary.DoneToday.ToString(CultureInfo.InvariantCulture);
            OpenText.Text = summary.Open.ToString(CultureInfo.InvariantCulture);

            var fromMonth = TaskService.Month(user, _month);
            // A null separator array splits on whitespace. An empty search yields no words, and
            // All over an empty set is true, so every task passes.
            var words = SearchBox.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Due dates and today are compared as yyyy-MM-dd strings, where ordinal order matches
            // date order.
            var today = TaskService.Today();
            // Filter and text search compose, both against the month shown
            var shown = fromMonth
                .Where(t => _filter switch
                {
                    "open" => !t.IsDone,
                    "done" => t.IsDone,
                    "overdue" => !t.IsDone && string.CompareOrdinal(t.DueDate, today) < 0,
                    _ => true,
                })
                .Where(t => words.All(w =>
                    $"{t.Title} {t.CustomerName} {t.Notes}".Contains(w, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Rows are rebuilt from scratch on every Render, so brushes and strike-through always
            // reflect the current theme.
            Rows.ItemsSource = shown.Select(Map).ToList();

            EmptyPanel.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Tells apart a month with no tasks at all from one whose tasks were all removed by
            // the filter or search.
            EmptyTitle.Text = L.Instance[fromMonth.Count == 0 ? "tasks.none" : "home.no_results"];
            EmptyHint.Text = L.Instance[fromMonth.Count == 0 ? "tasks.none_hint" : "home.no_results_hint"];
            // With 3 of 10 tasks shown, ":n" becomes 3 and ":total" becomes 10.
            ResultsText.Text = L.Instance["home.results"]
                .Replace(":n", shown.Count.ToString(CultureInfo.InvariantCulture))
                .Replace(":total", fromMonth.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// An undone task due before today is overdue: its date is drawn in the danger brush and
        /// its edge in the danger colour. An undone task due today gets the brand brush. Done tasks
        /// are faint and struck through.
        /// </summary>
        private TaskRowVm Map(PosTask t)
        {
            var overdue = !t.IsDone && string.CompareOrdinal(t.DueDate, TaskService.Today()) < 0;
            var isToday = !t.IsDone && t.DueDate == TaskService.Today();
            var sub = new List<string>();
            // Customer name and notes join into one subtitle line, and blank parts are skipped.
            if (!string.IsNullOrWhiteSpace(t.CustomerName)) sub.Add(t.CustomerName);
            if (!string.IsNullOrWhiteSpace(t.Notes)) sub.Add(t.Notes);
            // Today's due date shows a localized label in the UI flow direction. Other dates keep
            // the raw yyyy-MM-dd text, laid out left to right.
            return new TaskRowVm
            {
                Id = t.Id, Done = t.IsDone, Title = t.Title,
                TitleInk = Res(t.IsDone ? "Brush.InkFaint" : "Brush.Ink"),
                Strike = t.IsDone ? TextDecorations.Strikethrough : null,
                HasSub = sub.Count > 0,
                Sub = string.Join("  ·  ", sub),
                Due = t.DueDate == TaskService.Today() ? L.Instance["tasks.due_today"] : t.DueDate,
                DueFlow = t.DueDate == TaskService.Today() ? L.Instance.Flow : FlowDirection.LeftToRight,
                DueInk = Res(overdue ? "Brush.DangerInk" : isToday ? "Brush.BrandInk" : "Brush.InkFaint"),
                EdgeInk = Res(overdue ? "Brush.Danger" : "Brush.Line"),
            };
        }

        private void Title_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TitleHint != null) TitleHint.Visibility = TitleBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (AddBtn != null) AddBtn.IsEnabled = !string.IsNullOrWhiteSpace(TitleBox.Text);
        }
        /// <summary>
        /// Return acts like the Add button. Marking the event handled stops further key processing.
        /// </summary>
        private void Title_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Return) return;
            Add_Click(sender, e);
            e.Handled = true;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // Adding needs a signed-in user, and a blank title only refocuses the box.
            if (UserId is not { } user) return;
            var title = TitleBox.Text.Trim();
            if (title.Length == 0) { TitleBox.Focus(); return; }
            // Input that does not parse as yyyy-MM-dd silently falls back to today.
            var due = DateOnly.TryParseExact(DueBox.Text.Trim(), "yyyy-MM-dd",
                      CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                ? parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : TaskService.Today();
            TaskService.Add(user, title, due, null,
                customerId: _linked?.Id, customerName: _linked?.Name);
            // A linked customer applies to a single task and is cleared after it is added.
            _linked = null;
            LinkedChip.Visibility = Visibility.Collapsed;
            TitleBox.Text = "";
            DueBox.Text = TaskService.Today();
            // Jump to the new task's month so it is visible
            _month = DateOnly.ParseExact(due, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            Render();
            TitleBox.Focus();
        }
        private void Toggle_Click(object sender, RoutedEventArgs e)
        {
            // The CheckBox Tag must hold a boxed long task id; any other Tag is ignored.
            if (sender is CheckBox { Tag: long id })
            {
                TaskService.Toggle(id);
                Render();
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Removal also depends on a boxed long Tag, and the list is re-rendered right away.
            if (sender is Button { Tag: long id })
            {
                TaskService.Remove(id);
                Render();
            }
        }

        private void PrevMonth_Click(object sender, RoutedEventArgs e)
        {
            _month = _month.AddMonths(-1);
            Render();
        }

        private void NextMonth_Click(object sender, RoutedEventArgs e)
        {
            _month = _month.AddMonths(1);
            Render();
        }

        /// <summary>
        /// A missing key, or a resource that is not a Brush, falls back to gray instead of failing.
        /// </summary>
        private Brush Res(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;
    }
}
