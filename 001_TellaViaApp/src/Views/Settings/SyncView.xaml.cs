/*
 * Settings page that shows when each of three sync groups last completed for this device's store
 * and branch, and lets a signed-in user run all three. Reload sets the breadcrumb, the note and
 * the button from the _busy flag, then calls Render to rebuild the rows. Action_Click sets _busy,
 * runs the groups through one API client built from the session token, and in its finally block
 * clears the flag and calls Render again. Say and the failure path both write to the same Note
 * text.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TellaVia.App.Localization;
using TellaVia.Core.Auth;
using TellaVia.Core.Sync;

namespace TellaVia.App.Views.Settings
{
    // Every sync group with its LAST RUN, and a button to run them now. A run
    // walks the groups in order and stops at the first failure with its message.
    public partial class SyncView : UserControl
    {
        /// <summary>
        /// Set for the length of a run; Reload reads it so that a reload mid-run keeps the button
        /// disabled and showing the running text.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Carries the breadcrumb index that was clicked, passed on from Crumb.Navigated.
        /// </summary>
        public event System.EventHandler<int> NavigateUp;

        public SyncView()
        {
            InitializeComponent();
            Crumb.Navigated += (_, index) => NavigateUp?.Invoke(this, index);
            // Loaded can fire each time the control re-enters the visual tree, so coming back to
            // the page refreshes the times.
            Loaded += (_, _) => Reload();
        }

        public void Reload()
        {
            Crumb.Set(
                L.Instance["nav.dashboard"],
                L.Instance["settings.index_title"],
                L.Instance["settings.sync_title"]);

            Say("settings.sync_note");
            ActionBtn.Visibility = Visibility.Visible;
            ActionBtn.Content = L.Instance[_busy ? "settings.sync_running" : "settings.sync_now"];
            ActionBtn.IsEnabled = !_busy;
            Render();
        }

        private void Render()
        {
            // Resolved on every render, so the rows follow the current device scope.
            var (storeId, branchId) = DeviceScope.Resolve();
            var ink = TryFindResource("Brush.Ink") as Brush ?? Brushes.Black;
            var warn = TryFindResource("Brush.WarnInk") as Brush ?? Brushes.Orange;

            // For example, group 2 that has never synced gets the label "2 · " plus its text, the
            // "never" value in warning ink, and IsProse set.
            InfoItem Row(int number, string msgKey)
            {
                var at = SyncService.LastSyncedAt(number, storeId, branchId);
                return new InfoItem
                {
                    Label = $"{number} · {L.Instance[msgKey]}",
                    Value = at == null
                        ? L.Instance["settings.about_never"]
                        : at.Value.ToLocalTime().ToString("yyyy-MM-dd  HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                    // A group that has never run is the one that matters most.
                    Ink = at == null ? warn : ink,
                    IsProse = at == null,
                };
            }

            Rows.ItemsSource = new List<InfoItem>
            {
                Row(1, "settings.sync_g1"),
                Row(2, "settings.sync_g2"),
                Row(3, "settings.sync_g3"),
            };
        }

        private async void Action_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;

            var user = Session.Current();
            // Without a token nothing runs, and _busy and the button are left untouched.
            if (user == null || string.IsNullOrEmpty(user.ApiToken))
            {
                Say("deliveries.need_login_hint", danger: true);
                return;
            }

            _busy = true;
            ActionBtn.IsEnabled = false;
            ActionBtn.Content = L.Instance["settings.sync_running"];
            try
            {
                var (storeId, branchId) = DeviceScope.Resolve();
                using var api = new Core.Api.AlvirelApi { Token = user.ApiToken };
                var service = new SyncService(api);

                string failure = null;
                foreach (var group in new[] { 1, 2, 3 })
                {
                    // ConfigureAwait(true) resumes on the UI thread, which the later writes to
                    // Note and ActionBtn need.
                    var r = await service.SyncGroupAsync(group, storeId, branchId).ConfigureAwait(true);
                    if (!r.Ok) { failure = r.Message; break; }
                }

                if (!string.IsNullOrEmpty(failure))
                {
                    Note.Text = failure;
                    Note.Foreground = Res("Brush.DangerInk");
                    // This return still runs the finally block, which resets the button and
                    // re-renders while the error text stays in place.
                    return;
                }
                Say("settings.sync_note");
            }
            finally
            {
                _busy = false;
                ActionBtn.IsEnabled = true;
                ActionBtn.Content = L.Instance["settings.sync_now"];
                Render();   // the "last run" times just changed
            }
        }

        private void Say(string key, bool danger = false)
        {
            Note.Text = L.Instance[key];
            Note.Foreground = Res(danger ? "Brush.DangerInk" : "Brush.InkFaint");
        }

        /// <summary>
        /// Gray is the fallback when the resource key is not found.
        /// </summary>
        private Brush Res(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;
    }
}
