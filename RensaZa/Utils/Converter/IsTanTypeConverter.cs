using System.Globalization;
using RensaZa.Model;

namespace RensaZa.Utils.Converter;

/// <summary>
/// True when the bound credential has the ticket type given as parameter (e.g. "ced"); Inverse
/// flips that. Without a credential the result is false either way. A ticket type cannot be set
/// through it.
/// </summary>
public class IsTanTypeConverter : IValueConverter
{
    public bool Inverse { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Credential credential && (credential.TicketType == parameter as string) != Inverse;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
