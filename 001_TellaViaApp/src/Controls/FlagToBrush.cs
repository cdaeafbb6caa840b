using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace TellaVia.App.Controls;

/// <summary>
/// A flag as a chip background: the strong success colour when set, the strong warning colour
/// otherwise, so the light text the views put on it stays readable.
/// </summary>
public sealed class FlagToBrush : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Application.Current.TryFindResource(value is true ? "Brush.SuccessInk" : "Brush.WarnInk") as Brush
        ?? Brushes.Transparent;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
