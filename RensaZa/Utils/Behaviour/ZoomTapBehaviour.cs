using Microsoft.Maui.Controls;
using MR.Gestures;

namespace RensaZa.Utils.Behaviour;

/// <summary>
/// <para>This behavior can work on Buttons or any VisualElement</para>
/// <para>For Buttons: handles clicks and supports scaling behavior on click.</para>
/// <para>For VisualElements: to be used when handling Gestures. It requires the VisualElement to implement IGestureAwareControl</para>
/// </summary>
public class ZoomTapBehaviour : Behavior
{
#pragma warning disable format
    /// <summary>This property enables the scaling effect and allows to specify which element has to scale.
    /// It should be used when having Labels as children of the target Element if they're causing the events to be swallowed.</summary>
    public VisualElement TargetElement
    {
        get => (VisualElement)GetValue(TargetElementProperty);
        set => SetValue(TargetElementProperty, value);
    }

    public static readonly BindableProperty HandlesLongPressingProperty =
        BindableProperty.Create(
            nameof(HandlesLongPressing), // name
            typeof(bool), // returnType
            typeof(ZoomTapBehaviour), // declaringType
            false, // defaultValue
            BindingMode.OneWay
        );

    public static readonly BindableProperty TargetElementProperty =
        BindableProperty.Create(
            nameof(TargetElement), // name
            typeof(VisualElement), // returnType
            typeof(ZoomTapBehaviour), // declaringType
            default(VisualElement), // defaultValue
            BindingMode.OneWay
        );


    /// <summary>
    /// When true, a long press restores the scale just as a release does.
    /// </summary>
    public bool HandlesLongPressing
    {
        get => (bool)GetValue(HandlesLongPressingProperty);
        set => SetValue(HandlesLongPressingProperty, value);
    }
#pragma warning restore format
    

    /// <summary>
    /// One flag per behaviour instance, so a second Down cannot shrink again and an Up without a
    /// Down does not animate.
    /// </summary>
    private bool _isScaled;

    protected override void OnAttachedTo(BindableObject bindable)
    {
        // Gesture-aware controls are checked before Button. Any other bindable gets no handlers,
        // so it never scales.
        if (bindable is IGestureAwareControl view)
        {
            view.Down += OnDown;
            view.Up += OnUp;
            // A swipe is treated as a release.
            view.Swiped += OnUp;
            view.LongPressing += OnLongPressing;
        }
        else if (bindable is Button button)
        {
            button.Pressed += OnDown;
            button.Released += OnUp;
        }

        base.OnAttachedTo(bindable);
    }

    private void OnLongPressing(object? sender, LongPressEventArgs e)
    {
        if (HandlesLongPressing) OnUp(sender, e);
    }

    protected override void OnDetachingFrom(BindableObject bindable)
    {
        if (bindable is IGestureAwareControl view)
        {
            view.Down -= OnDown;
            view.Up -= OnUp;
            view.Swiped -= OnUp;
            view.LongPressing -= OnLongPressing;
        }
        else if (bindable is Button button)
        {
            button.Pressed -= OnDown;
            button.Released -= OnUp;
        }

        base.OnDetachingFrom(bindable);
    }

    /// <summary>
    /// The argument type is object, so one handler serves both the Button events and the gesture
    /// events.
    /// </summary>
    private void OnDown(object? sender, object e)
    {
        // When TargetElement is set, it is scaled instead of the sender.
        var element = TargetElement ?? sender as VisualElement;
        if (element == null || _isScaled) return;

        _isScaled = true;
        element.Scale = 0.9;
    }

    private void OnUp(object? sender, object e)
    {
        var element =
            TargetElement ?? sender as VisualElement;
        if (element is null || !_isScaled) return;

        _isScaled = false;
        element.ScaleTo(1, 100);
    }
}
