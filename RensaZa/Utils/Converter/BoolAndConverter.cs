using System.Globalization;

namespace RensaZa.Utils.Converter;

/// <summary>
/// True when every bound value is true: a bool true or the text "true". Anything else, unset
/// values included, counts as false. A value set on the target is not written back: the single
/// values cannot be told from their conjunction.
/// </summary>
public class BoolAndConverter : IMultiValueConverter
{
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture) =>
        values.All(v => v is true || (v is string s && bool.TryParse(s, out var b) && b));

    public object?[]? ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) => null;
}
