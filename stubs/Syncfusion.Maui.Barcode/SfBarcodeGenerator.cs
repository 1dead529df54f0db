// Stand-in for Syncfusion.Maui.Barcode (licensed, not served): shows a value as a barcode of the chosen symbology.
namespace Syncfusion.Maui.Barcode;

public abstract class SymbologyBase : BindableObject { }

public class QRCode : SymbologyBase { }

public class SfBarcodeGenerator : View
{
    public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(string), typeof(SfBarcodeGenerator));

    public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public bool ShowText { get; set; } = true;
    public SymbologyBase? Symbology { get; set; }
}
