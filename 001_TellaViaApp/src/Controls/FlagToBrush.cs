using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace TellaVia.App.Controls;

/// <summary>A flag as a chip background: the success colour when set, the warning colour otherwise.</summary>
public sealed class FlagToBrush : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Application.Current.TryFindResource(value is true ? "Brush.SuccessSoft" : "Brush.WarnSoft") as Brush
        ?? Brushes.Transparent;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
