using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PrivoRix;

/// <summary>
/// Compara o valor com o parâmetro pelo texto ("Home", "Review", "True"…): para Visibility, mostra
/// só quando bate; para bool, diz se bate.
/// </summary>
public sealed class MatchConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var match = value?.ToString() == parameter as string;
        return targetType == typeof(Visibility) ? (match ? Visibility.Visible : Visibility.Collapsed) : match;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
