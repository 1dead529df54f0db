/*
 * Negates a bool both ways; anything other than true, null included, becomes true.
 */
using System.Globalization;

namespace RensaZa.Utils.Converter;

public class InverterConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}
