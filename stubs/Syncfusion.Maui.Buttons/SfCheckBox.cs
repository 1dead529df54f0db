// Stand-in for Syncfusion.Maui.Buttons (licensed, not served): a check box with a caption.
namespace Syncfusion.Maui.Buttons;

/// <summary>
/// Nothing toggles IsChecked on tap here, unlike Syncfusion's check box.
/// </summary>
public class SfCheckBox : View
{
    public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool?), typeof(SfCheckBox), false, BindingMode.TwoWay);
    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SfCheckBox));

    public bool? IsChecked { get => (bool?)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public TextAlignment HorizontalTextAlignment { get; set; }
}
