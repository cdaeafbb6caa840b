using System.Windows;
using System.Windows.Controls;

namespace TellaVia.App.Controls;

/// <summary>The page's place in the shell: earlier levels are links, the last is the page title.</summary>
public sealed class Breadcrumb : StackPanel
{
    public Breadcrumb() => Orientation = Orientation.Horizontal;

    /// <summary>The index of the level clicked; the page's host decides where that leads.</summary>
    public event EventHandler<int>? Navigated;

    public void Set(params string[] labels)
    {
        Children.Clear();
        for (var i = 0; i < labels.Length; i++)
        {
            if (i > 0) Children.Add(Muted("›"));
            if (i == labels.Length - 1)
            {
                var title = new TextBlock { Text = labels[i], FontSize = 20, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
                title.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Ink");
                Children.Add(title);
                continue;
            }
            var level = i;
            var link = new Button { Content = labels[i], Style = (Style)FindResource("Btn.Ghost"), Padding = new Thickness(6, 4, 6, 4) };
            link.Click += (_, _) => Navigated?.Invoke(this, level);
            Children.Add(link);
        }
    }

    private static TextBlock Muted(string text)
    {
        var block = new TextBlock { Text = text, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        block.SetResourceReference(TextBlock.ForegroundProperty, "Brush.InkFaint");
        return block;
    }
}
