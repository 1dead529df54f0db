using System.Globalization;

namespace RensaZa.Utils.Converter;

/// <summary>
/// Formats a number with the culture's thousands separator, e.g. 12035 as "12.035" in German.
/// </summary>
public class ThousandSeparatorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is IFormattable number ? number.ToString("#,0", culture) : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        int.TryParse(value as string, NumberStyles.AllowThousands, culture, out var number) ? number : null;
}
