/*
 * A tappable grid that acts as one option of a radio group: instances share a two-way bound Value,
 * each has its own TargetValue, and a click writes TargetValue into Value. GetSelectedTint turns
 * the icon, Value and TargetValue into the icon's colour, so its look follows the shared Value.
 */
using RensaZa.Utils.Behaviour;
using RensaZa.Utils.Converter;
using CommunityToolkit.Maui.Behaviors;
using MR.Gestures;
using System.Diagnostics.CodeAnalysis;

namespace RensaZa.Views;

public partial class ImageRadioButton : MR.Gestures.Grid
{
    /// <summary>
    /// Expects an array holding the icon, the value and the target value in that order. Any null,
    /// or values that are not equal, gives the unselected tint, or black when there is no icon. For
    /// example, Value 3 and TargetValue 3 give SelectedTint.
    /// </summary>
    public static readonly Func<object[], Color> GetSelectedTint = (o) =>
    {
        var icon = o[0] as Icon;
        var value = o[1];
        var targetValue = o[2];
        if (icon == null || value == null || targetValue == null || !value.Equals(targetValue))
        {
            return icon?.UnselectedTint ?? Colors.Black;
        }

        return icon.SelectedTint;
    };


    /// <summary>
    /// Two-way by default, so a click pushes the new value back to the source that the whole group
    /// binds to.
    /// </summary>
    public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value),
        typeof(object), typeof(ImageRadioButton), null, BindingMode.TwoWay);

    public static readonly BindableProperty TargetValueProperty = BindableProperty.Create(nameof(TargetValue),
        typeof(object), typeof(ImageRadioButton), null, BindingMode.OneWay);

    public static readonly BindableProperty IconProperty = BindableProperty.Create(nameof(Icon),
        typeof(Icon), typeof(IconView), null, BindingMode.OneWay);

    public static readonly BindableProperty ContentHorizontalOptionsProperty = BindableProperty.Create(nameof(ContentHorizontalOptions),
        typeof(LayoutOptions), typeof(ImageRadioButton), LayoutOptions.Center);

    [SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
    public ImageRadioButton()
    {
        InitializeComponent();
    }

    public LayoutOptions ContentHorizontalOptions
    {
        get => (LayoutOptions)GetValue(ContentHorizontalOptionsProperty);
        set => SetValue(ContentHorizontalOptionsProperty, value);
    }

    public Icon Icon
    {
        get => (Icon)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public object Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public object TargetValue
    {
        get => GetValue(TargetValueProperty);
        set => SetValue(TargetValueProperty, value);
    }

    private void OnClicked(object sender, EventArgs eventArgs)
    {
        // Clicking a button that is already selected assigns the same value again, so a button
        // cannot deselect itself.
        Value = TargetValue;
    }
}
