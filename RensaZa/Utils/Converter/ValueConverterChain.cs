using System.Globalization;

namespace RensaZa.Utils.Converter;

/// <summary>
/// Runs its converters in order, each on the result of the one before. Converter i gets item i of
/// a ValueConverterChainParameters given as the parameter.
/// </summary>
public class ValueConverterChain : List<IValueConverter>, IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        for (var i = 0; i < Count; i++)
        {
            var type = i == Count - 1 ? targetType : typeof(object);
            value = this[i].Convert(value, type, Parameter(parameter, i), culture);
        }

        return value;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        for (var i = Count - 1; i >= 0; i--)
            value = this[i].ConvertBack(value, typeof(object), Parameter(parameter, i), culture);

        return value;
    }

    private static object? Parameter(object? parameter, int index) =>
        parameter is ValueConverterChainParameters parameters && index < parameters.Count ? parameters[index] : null;
}

/// <summary>
/// The parameters of a ValueConverterChain, one per converter; null entries are allowed.
/// </summary>
public class ValueConverterChainParameters : List<object?>
{
}
