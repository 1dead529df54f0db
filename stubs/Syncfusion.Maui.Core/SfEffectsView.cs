// Stand-in for Syncfusion.Maui.Core (licensed, not served): a content view that reports touches.
namespace Syncfusion.Maui.Core;

public class SfEffectsView : ContentView
{
    public static readonly BindableProperty FadeOutRippleProperty = BindableProperty.Create(nameof(FadeOutRipple), typeof(bool), typeof(SfEffectsView), false);
    public bool FadeOutRipple { get => (bool)GetValue(FadeOutRippleProperty); set => SetValue(FadeOutRippleProperty, value); }

    public event EventHandler? TouchDown, TouchUp, LongPressed;

    /// <summary>A touch as the platform reports it: down first, then either up or a long press.</summary>
    public void Touch(bool longPress)
    {
        TouchDown?.Invoke(this, EventArgs.Empty);
        (longPress ? LongPressed : TouchUp)?.Invoke(this, EventArgs.Empty);
    }
}
