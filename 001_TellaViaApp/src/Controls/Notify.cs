/*
 * Shows a short message in the toast area the main window hands over, tinted by a soft background
 * brush and a matching ink brush, and takes it away four seconds later with its own timer; toasts
 * stack in the order they arrive.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TellaVia.App.Controls;

/// <summary>Short toasts at the foot of the window that go away by themselves.</summary>
public static class Notify
{
    /// <summary>The toast area; MainWindow sets it.</summary>
    internal static Panel? Area { get; set; }

    public static void Success(string message) => Show(message, "Brush.SuccessSoft", "Brush.SuccessInk");

    public static void Warn(string message) => Show(message, "Brush.WarnSoft", "Brush.WarnInk");

    private static void Show(string message, string background, string ink)
    {
        // Until MainWindow sets the area, a message is dropped without error.
        if (Area is not { } area) return;
        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap };
        text.SetResourceReference(TextBlock.ForegroundProperty, ink);
        var toast = new Border
        {
            Child = text,
            MaxWidth = 440,
            Padding = new Thickness(16, 10, 16, 10),
            Margin = new Thickness(0, 8, 0, 0),
            CornerRadius = new CornerRadius(8),
        };
        toast.SetResourceReference(Border.BackgroundProperty, background);
        area.Children.Add(toast);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        timer.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire once; the captured area is used, so the toast
            // leaves the panel it joined.
            timer.Stop();
            area.Children.Remove(toast);
        };
        timer.Start();
    }
}
