using System;
using System.Threading;
using Microsoft.Maui.Controls;
using MR.Gestures;

namespace RensaZa.Utils.Behaviour;

/// <summary>
/// <para>This behavior handles clicks and long presses on a VisualElement and supports scaling behavior on click.</para>
/// <para>It requires the VisualElement to implement IGestureAwareControl</para>
/// </summary>
public class ClickBehaviour : Behavior
{
    #region Properties

#pragma warning disable format
    /// <summary>This property sets the time needed to trigger LongPressing</summary>
    public const int LongPressDuration = 500;

    /// <summary>
    /// This property is registered under the name ZoomTargetElement, and both TargetElement and
    /// ZoomTargetElement read and write it, so setting either one sets the other.
    /// </summary>
    public static readonly BindableProperty TargetElementProperty =
        BindableProperty.Create(
            nameof(ZoomTargetElement), // name
            typeof(VisualElement), // returnType
            typeof(ClickBehaviour), // declaringType
            default(VisualElement), // defaultValue
            BindingMode.OneWay
        );

    public static readonly BindableProperty UsesZoomProperty =
        BindableProperty.Create(
            nameof(UsesZoom), // name
            typeof(bool), // returnType
            typeof(ClickBehaviour), // declaringType
            true, // defaultValue
            BindingMode.OneWay
        );

    public static readonly BindableProperty ScrollContainerProperty =
        BindableProperty.Create(
            nameof(ScrollContainer), // name
            typeof(ListView), // returnType
            typeof(ClickBehaviour), // declaringType
            default(ListView), // defaultValue
            BindingMode.OneWay,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                var self = (ClickBehaviour) bindable;
                // Clearing the last offsets means the first Scrolled event from the new container
                // always releases a press that is still down.
                self._lastScrollEventArgs = null;
                if (oldValue is ListView oldContainer) oldContainer.Scrolled -= self.OnScrollContainerScrolled;

                if (newValue is ListView newContainer) newContainer.Scrolled += self.OnScrollContainerScrolled;
            }
        );

    /// <summary>Enables scaling effect on click</summary>
    public bool UsesZoom
    {
        get => (bool) GetValue(UsesZoomProperty);
        set => SetValue(UsesZoomProperty, value);
    }

    /// <summary>The VisualElement to which the scaling effect is applied</summary>
    public VisualElement TargetElement
    {
        get => (VisualElement) GetValue(TargetElementProperty);
        init => SetValue(TargetElementProperty, value);
    }

    /// <summary>
    /// The ListView that is the container of the behavior.
    /// Used to RESET if scrolled
    /// </summary>
    public ListView ScrollContainer
    {
        get => (ListView) GetValue(ScrollContainerProperty);
        set => SetValue(ScrollContainerProperty, value);
    }
    
    /// <summary>The VisualElement to which the scaling effect is applied</summary>
    public VisualElement ZoomTargetElement
    {
        get => (VisualElement) GetValue(TargetElementProperty);
        init => SetValue(TargetElementProperty, value);
    }
#pragma warning restore format

    #endregion

    #region Private

    /// <summary>
    /// The control is held weakly. Once it has been collected, LongPressing is raised with this
    /// behaviour as sender instead.
    /// </summary>
    private readonly WeakReference<IGestureAwareControl> _control = new(null);
    /// <summary>
    /// Built with only a callback, the timer stays idle until UpdateIsDown arms it. It fires on a
    /// thread-pool thread and hands the long press to the UI thread.
    /// </summary>
    private readonly Timer _longPressTimer;
    private readonly object _isDownLock = new();
    private bool _isDown;
    private ScrolledEventArgs? _lastScrollEventArgs;

    public ClickBehaviour()
    {
        _longPressTimer = new Timer(state => Dispatcher.Dispatch(() => OnLongPressing(state)));
    }

    #endregion

    #region Events

    public event EventHandler<EventArgs>? Clicked;
    public event EventHandler<LongPressEventArgs>? LongPressing;

    /// <summary>
    /// The timer has this run on the UI thread, where the scale animation and the handlers belong;
    /// it takes the same lock as the gesture handlers. If nobody subscribes to LongPressing, the
    /// press stays down and the later Up can still raise Clicked.
    /// </summary>
    private void OnLongPressing(object? state)
    {
        lock (_isDownLock)
        {
            if (LongPressing is null || !_isDown) return;

            // Clearing the flag before invoking means the Up that ends this long press raises no
            // Clicked.
            UpdateIsDown(false);
            LongPressing?.Invoke(_control.TryGetTarget(out var target) ? target : this, new LongPressEventArgs());
        }
    }

    private void OnScrollContainerScrolled(object? sender, ScrolledEventArgs e)
    {
        lock (_isDownLock)
        {
            // Only a real change in offset releases the press. Repeated events with equal offsets
            // are ignored, except the first one after a reset.
            if (_lastScrollEventArgs is null
                || Math.Abs(_lastScrollEventArgs.ScrollX - e.ScrollX) > double.Epsilon
                || Math.Abs(_lastScrollEventArgs.ScrollY - e.ScrollY) > double.Epsilon)
                UpdateIsDown(false);

            _lastScrollEventArgs = e;
        }
    }

    #endregion

    #region AttachDetach

    /// <summary>
    /// These public wrappers let the behaviour be wired to a control without adding it to that
    /// control's Behaviors collection.
    /// </summary>
    public void AttachTo(BindableObject control)
    {
        OnAttachedTo(control);
    }

    // ReSharper disable once RedundantOverriddenMember
    protected override void OnAttachedTo(BindableObject bindable)
    {
        // Any other control is rejected here, because Down, Up and Swiped must come from the
        // gesture events.
        if (bindable is not IGestureAwareControl control)
            throw new ArgumentException("The behaviour must be attached to an IGestureAwareControl");

        _lastScrollEventArgs = null;
        _control.SetTarget(control);
        control.Down += OnDown;
        control.Up += OnUp;
        control.Swiped += OnSwiped;
    }

    public void DetachFrom(BindableObject control)
    {
        OnDetachingFrom(control);
    }

    // ReSharper disable once RedundantOverriddenMember
    protected override void OnDetachingFrom(BindableObject bindable)
    {
        IGestureAwareControl control = bindable as IGestureAwareControl ??
                                       throw new ArgumentException(
                                           "The behaviour must be attached to an IGestureAwareControl");

        control.Down -= OnDown;
        control.Up -= OnUp;
        control.Swiped -= OnSwiped;
    }

    #endregion

    #region GestureHandling

    private void OnDown(object? sender, DownUpEventArgs e)
    {
        lock (_isDownLock)
        {
            // A cancelled Down leaves the current state alone.
            if (e.Cancelled) return;

            UpdateIsDown(true);
        }
    }

    private void OnUp(object? sender, DownUpEventArgs e)
    {
        lock (_isDownLock)
        {
            if (_isDown && !e.Cancelled)
            {
                // Clicked is raised only when the sender is a VisualElement and Tools.Contains
                // accepts the release point against its Bounds.Size.
                var overElement = sender is VisualElement element && Tools.Contains(element.Bounds.Size, e.Center);
                if (overElement) Clicked?.Invoke(sender, EventArgs.Empty);
            }

            // The press is cleared on every Up, including cancelled ones, which also disarms the
            // timer.
            UpdateIsDown(false);
        }
    }

    private void OnSwiped(object? sender, SwipeEventArgs e)
    {
        lock (_isDownLock)
        {
            UpdateIsDown(false);
        }
    }

    private void UpdateIsDown(bool newValue)
    {
        _isDown = newValue;

        // Down arms a single shot after 500 ms, since a period of -1 never repeats. A due time of
        // -1 disarms the timer.
        _longPressTimer.Change(_isDown ? LongPressDuration : -1, -1);
        
        // TargetElement is scaled when set. Otherwise the attached control is scaled if it is a
        // VisualElement, and with neither there is no scaling.
        if (!UsesZoom || (TargetElement ?? (_control.TryGetTarget(out var target) ? target as VisualElement : null)) is not { } targetElement)
            return;

        // A press shrinks at once to 0.9, and a release animates back to 1 over 100 ms.
        if (newValue)
            targetElement.Scale = 0.9;
        else
            targetElement.ScaleTo(1, 100);
    }

    #endregion
}
