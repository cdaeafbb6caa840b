using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TellaVia.App.Localization;

namespace TellaVia.App.Controls;

/// <summary>
/// A modal drawn over the window (not a desktop window of its own): a titled card around the
/// content, with an optional footer. <see cref="ModalService"/> shows it.
/// </summary>
public sealed class ModalShell : ContentControl
{
    public static readonly DependencyProperty DismissibleProperty = DependencyProperty.Register(
        nameof(Dismissible), typeof(bool), typeof(ModalShell), new PropertyMetadata(true));

    /// <summary>The phrase key of the title.</summary>
    public string TitleKey { get; set; } = "";

    /// <summary>A second title line, as given.</summary>
    public string? Subtitle { get; set; }

    /// <summary>Text after the title that reads left to right, such as an invoice number.</summary>
    public string? Ltr { get; set; }

    public ModalSize Size { get; set; }

    /// <summary>False for content that scrolls (or lays out) itself.</summary>
    public bool ScrollContent { get; set; } = true;

    public Thickness BodyPadding { get; set; } = new(20);

    public FrameworkElement? Footer { get; set; }

    public IInputElement? InitialFocus { get; set; }

    /// <summary>Whether the close button, Escape and a click beside the card close it; off while an operation runs.</summary>
    public bool Dismissible
    {
        get => (bool)GetValue(DismissibleProperty);
        set => SetValue(DismissibleProperty, value);
    }

    /// <summary>Raised however the modal closes.</summary>
    public event EventHandler? Closed;

    public void Close() => ModalService.Remove(this);

    internal void OnClosed() => Closed?.Invoke(this, EventArgs.Empty);

    /// <summary>The card: the title bar, the body (scrolled unless told not to) and the footer.</summary>
    internal FrameworkElement Frame()
    {
        var title = new StackPanel();
        title.Children.Add(Text(L.Instance[TitleKey] + (Ltr is null ? "" : " " + Ltr), 17, "Brush.Ink", FontWeights.SemiBold));
        if (!string.IsNullOrEmpty(Subtitle)) title.Children.Add(Text(Subtitle, 12, "Brush.InkMuted", FontWeights.Normal));
        var close = new Button { Content = "✕", Style = (Style)FindResource("Btn.Ghost"), Padding = new Thickness(10, 4, 10, 4) };
        close.SetBinding(IsEnabledProperty, new Binding(nameof(Dismissible)) { Source = this });
        close.Click += (_, _) => Close();
        var header = new DockPanel { Margin = new Thickness(20, 14, 12, 10) };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(title);

        var layout = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);
        if (Footer is not null)
        {
            var bar = new Border { Child = Footer, Padding = new Thickness(20, 12, 20, 14), BorderThickness = new Thickness(0, 1, 0, 0) };
            bar.SetResourceReference(Border.BorderBrushProperty, "Brush.Line");
            DockPanel.SetDock(bar, Dock.Bottom);
            layout.Children.Add(bar);
        }
        Margin = BodyPadding;
        layout.Children.Add(ScrollContent
            ? new ScrollViewer { Content = this, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            : this);

        var card = new Border { Child = layout, CornerRadius = new CornerRadius(12), Margin = new Thickness(Size == ModalSize.Full ? 16 : 32) };
        card.SetResourceReference(Border.BackgroundProperty, "Brush.Surface");
        switch (Size)
        {
            case ModalSize.Sm:
                card.Width = 460;
                card.VerticalAlignment = VerticalAlignment.Center;
                break;
            case ModalSize.Lg:
                card.Width = 780;
                card.VerticalAlignment = VerticalAlignment.Center;
                break;
            case ModalSize.Expanded:
                card.MaxWidth = 1100;
                break;
        }
        return card;
    }

    private static TextBlock Text(string text, double size, string ink, FontWeight weight)
    {
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.ForegroundProperty, ink);
        return block;
    }
}
