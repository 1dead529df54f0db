// Stand-in for Syncfusion.Maui.Core (licensed, not served): a labelled input frame that shows a hint and an error text.
[assembly: XmlnsDefinition("http://schemas.syncfusion.com/maui", "Syncfusion.Maui.Core")]

namespace Syncfusion.Maui.Core;

public enum ContainerType { Filled, Outlined, None }

/// <summary>
/// Only stores these values: the Content is shown bare, with no hint, stroke, container, error or
/// helper text drawn around it as Syncfusion's layout does.
/// </summary>
public class SfTextInputLayout : ContentView
{
    public static readonly BindableProperty ContainerBackgroundProperty = BindableProperty.Create(nameof(ContainerBackground), typeof(Brush), typeof(SfTextInputLayout));
    public static readonly BindableProperty ContainerTypeProperty = BindableProperty.Create(nameof(ContainerType), typeof(ContainerType), typeof(SfTextInputLayout), ContainerType.Filled);
    public static readonly BindableProperty StrokeProperty = BindableProperty.Create(nameof(Stroke), typeof(Color), typeof(SfTextInputLayout));
    public static readonly BindableProperty HintProperty = BindableProperty.Create(nameof(Hint), typeof(string), typeof(SfTextInputLayout));
    public static readonly BindableProperty HasErrorProperty = BindableProperty.Create(nameof(HasError), typeof(bool), typeof(SfTextInputLayout), false);
    public static readonly BindableProperty ErrorTextProperty = BindableProperty.Create(nameof(ErrorText), typeof(string), typeof(SfTextInputLayout));
    public static readonly BindableProperty HelperTextProperty = BindableProperty.Create(nameof(HelperText), typeof(string), typeof(SfTextInputLayout));
    public static readonly BindableProperty ReserveSpaceForAssistiveLabelsProperty = BindableProperty.Create(nameof(ReserveSpaceForAssistiveLabels), typeof(bool), typeof(SfTextInputLayout), true);

    public Brush ContainerBackground { get => (Brush)GetValue(ContainerBackgroundProperty); set => SetValue(ContainerBackgroundProperty, value); }
    public ContainerType ContainerType { get => (ContainerType)GetValue(ContainerTypeProperty); set => SetValue(ContainerTypeProperty, value); }
    public Color Stroke { get => (Color)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public string Hint { get => (string)GetValue(HintProperty); set => SetValue(HintProperty, value); }
    public bool HasError { get => (bool)GetValue(HasErrorProperty); set => SetValue(HasErrorProperty, value); }
    public string ErrorText { get => (string)GetValue(ErrorTextProperty); set => SetValue(ErrorTextProperty, value); }
    public string HelperText { get => (string)GetValue(HelperTextProperty); set => SetValue(HelperTextProperty, value); }
    public bool ReserveSpaceForAssistiveLabels { get => (bool)GetValue(ReserveSpaceForAssistiveLabelsProperty); set => SetValue(ReserveSpaceForAssistiveLabelsProperty, value); }
}
