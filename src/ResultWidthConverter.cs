/*
 * Converts a bound double width to that width minus 16, floored at zero; any other input gives
 * UnsetValue, and converting back leaves the source untouched.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MajesticRules;

public sealed class ResultWidthConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        double width => Math.Max(0, width - 16),
        _ => DependencyProperty.UnsetValue
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
