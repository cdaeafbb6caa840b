namespace TellaVia.App.Theming;

/// <summary>
/// The till's colour theme. System follows Windows and is the default value, so a fresh install
/// (a prefs file without a theme) follows Windows.
/// </summary>
public enum AppTheme
{
    System,
    Light,
    Dark,
}
