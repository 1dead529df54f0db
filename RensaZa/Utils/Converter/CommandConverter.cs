using System.Globalization;

namespace RensaZa.Utils.Converter;

/// <summary>
/// Runs the delegate given as the converter parameter on the bound value (a Func&lt;TIn, TOut&gt;),
/// or on all bound values of a MultiBinding (a Func&lt;object[], TOut&gt;). A value the delegate
/// cannot take (null, unset, another type) is converted or passed as the parameter type's default.
/// The delegates only work one way, so nothing is written back to the source.
/// </summary>
public class CommandConverter : IValueConverter, IMultiValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (parameter is not Delegate command)
            return value;

        var parameterType = command.Method.GetParameters()[0].ParameterType;
        return command.DynamicInvoke(Coerce(value, parameterType, culture));
    }

    public object? Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture) =>
        parameter is Delegate command ? command.DynamicInvoke(new object?[] { values }) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;

    public object?[]? ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) => null;

    private static object? Coerce(object? value, Type type, CultureInfo culture)
    {
        if (value != null && type.IsInstanceOfType(value))
            return value;

        try
        {
            if (value is IConvertible && value != BindableProperty.UnsetValue)
                return System.Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, culture);
        }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
        {
            // falls back to the default below
        }

        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }
}
