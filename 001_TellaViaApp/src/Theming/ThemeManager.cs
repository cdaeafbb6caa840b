/*
 * Switches the application between light and dark looks by loading a XAML resource dictionary into
 * the first merged-dictionary slot of the application resources, then raising ThemeChanged. Apply
 * records the requested theme and resolves System from the current user's registry setting. Toggle
 * flips based on that resolved value, and AuditKeys compares the keys of both dictionaries.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace TellaVia.App.Theming
{
    /// <summary>
    /// Manages the light/dark theme by swapping merged resource dictionaries at runtime.
    /// </summary>
    public static class ThemeManager
    {
        // index 0 is always the theme dictionary slot
        private const int ThemeSlot = 0;

        public static AppTheme Current { get; private set; }

        /// <summary>Effective light/dark after resolving System against the OS.</summary>
        public static AppTheme Effective { get; private set; }

        public static event EventHandler ThemeChanged;

        public static void Apply(AppTheme theme)
        {
            Current   = theme;
            Effective = theme == AppTheme.System ? ReadSystemTheme() : theme;

            var uri  = new Uri(Effective == AppTheme.Dark ? "pack://application:,,,/Themes/Dark.xaml"
                                                          : "pack://application:,,,/Themes/Light.xaml");
            var dict = new ResourceDictionary { Source = uri };

            var merged = Application.Current.Resources.MergedDictionaries;
            // Overwrites slot 0 whenever any merged dictionary exists, so that slot is assumed to
            // hold the theme; inserting only when the list is empty keeps repeated calls from
            // stacking dictionaries.
            if (merged.Count > 0) merged[ThemeSlot] = dict; else merged.Insert(0, dict);

            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Flips the resolved look, so a System theme that resolved to Dark becomes Light, and
        /// Current no longer reads System.
        /// </summary>
        public static void Toggle() => Apply(Effective == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark);

        private static AppTheme ReadSystemTheme()
        {
            try
            {
                var v = Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "AppsUseLightTheme", 1);
                // Only an int value of 0 gives Dark; a missing value yields the default 1, and any
                // exception falls back to Light.
                return (v is int i && i == 0) ? AppTheme.Dark : AppTheme.Light;
            }
            catch { return AppTheme.Light; }
        }

        /// <summary>Keys defined in one dictionary but not the other.</summary>
        public static (string[] lightOnly, string[] darkOnly) AuditKeys()
        {
            ResourceDictionary load(string f) => new() { Source = new Uri($"pack://application:,,,/Themes/{f}") };
            var l = load("Light.xaml");
            var d = load("Dark.xaml");
            // Keys are compared ordinally as strings, with a null ToString result counted as an
            // empty key.
            var lk = l.Keys.Cast<object>().Select(k => k.ToString() ?? "").ToHashSet(StringComparer.Ordinal);
            var dk = d.Keys.Cast<object>().Select(k => k.ToString() ?? "").ToHashSet(StringComparer.Ordinal);
            return (lk.Except(dk, StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal).ToArray(),
                    dk.Except(lk, StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal).ToArray());
        }
    }
}
