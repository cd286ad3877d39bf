/*
 * Negates a bound bool in both directions; any value that is not true, including null or a
 * non-bool, becomes true.
 */
using System.Windows.Data;

namespace PrivoRix.AdminUi;

public sealed class InvertBoolConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => !(value is true);
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => !(value is true);
}
