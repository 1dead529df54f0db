// Stand-in for Syncfusion.Maui.Inputs (licensed, not served): a star rating whose Value is set by the user.
namespace Syncfusion.Maui.Inputs;

public class RatingSettings : BindableObject
{
    public static readonly BindableProperty RatedFillProperty = BindableProperty.Create(nameof(RatedFill), typeof(Brush), typeof(RatingSettings));
    public Brush RatedFill { get => (Brush)GetValue(RatedFillProperty); set => SetValue(RatedFillProperty, value); }
    public Brush? UnratedFill { get; set; }
    public Color? RatedStroke { get; set; }
    public Color? UnratedStroke { get; set; }
}

/// <summary>
/// Draws no stars and takes no input, so Value changes only when set or bound, unlike Syncfusion's
/// rating, which the user taps.
/// </summary>
public class SfRating : View
{
    public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(double), typeof(SfRating), 0d, BindingMode.TwoWay,
        coerceValue: (b, v) => Math.Clamp((double)v, 0, ((SfRating)b).ItemCount));

    public static readonly BindableProperty RatingSettingsProperty = BindableProperty.Create(nameof(RatingSettings), typeof(RatingSettings), typeof(SfRating),
        propertyChanged: (b, _, n) => SetInheritedBindingContext((RatingSettings)n, b.BindingContext));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public int ItemCount { get; set; } = 5;
    public double ItemSpacing { get; set; }
    public double ItemSize { get; set; }
    public RatingSettings RatingSettings { get => (RatingSettings)GetValue(RatingSettingsProperty); set => SetValue(RatingSettingsProperty, value); }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        if (RatingSettings != null) SetInheritedBindingContext(RatingSettings, BindingContext);
    }
}
