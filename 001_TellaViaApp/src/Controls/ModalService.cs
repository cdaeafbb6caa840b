using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TellaVia.App.Controls;

/// <summary>Shows modals in the layer the main window hands over, one above the other.</summary>
public static class ModalService
{
    private static readonly List<(ModalShell Shell, FrameworkElement Backdrop)> Stack = [];

    /// <summary>The layer over the whole window; MainWindow sets it.</summary>
    internal static Grid? Layer { get; set; }

    public static bool IsOpen => Stack.Count > 0;

    /// <summary>Shows the shell above any open modal and returns it.</summary>
    public static ModalShell Open(ModalShell shell)
    {
        var backdrop = new Grid { Background = new SolidColorBrush(Color.FromArgb(0x73, 0, 0, 0)) };
        backdrop.Children.Add(shell.Frame());
        // A click beside the card or Escape closes it, unless an operation holds it open.
        backdrop.MouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource == backdrop && shell.Dismissible) shell.Close();
        };
        backdrop.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape || !shell.Dismissible) return;
            e.Handled = true;
            shell.Close();
        };
        Stack.Add((shell, backdrop));
        Layer?.Children.Add(backdrop);
        backdrop.Dispatcher.BeginInvoke(DispatcherPriority.Input,
            () => Keyboard.Focus(shell.InitialFocus ?? shell));
        return shell;
    }

    /// <summary>Shows content in a new shell.</summary>
    public static ModalShell Open(FrameworkElement content, string titleKey, ModalSize size,
        FrameworkElement? footer = null, string? subtitle = null, string? ltr = null) =>
        Open(new ModalShell { Content = content, TitleKey = titleKey, Size = size, Footer = footer, Subtitle = subtitle, Ltr = ltr });

    /// <summary>Closes the topmost modal.</summary>
    public static void CloseTop()
    {
        if (Stack.Count > 0) Stack[^1].Shell.Close();
    }

    /// <summary>Takes the shell off the layer at once, so IsOpen is already false when Closed runs.</summary>
    internal static void Remove(ModalShell shell)
    {
        var index = Stack.FindIndex(s => s.Shell == shell);
        if (index < 0) return;
        Layer?.Children.Remove(Stack[index].Backdrop);
        Stack.RemoveAt(index);
        shell.OnClosed();
    }
}
