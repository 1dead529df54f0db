// Stand-in for MR.Gestures (not served): keeps a control's gesture subscriptions and raises them.
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace MR.Gestures;

public interface IGestureAwareControl
{
    event EventHandler<DownUpEventArgs> Down;
    event EventHandler<DownUpEventArgs> Up;
    event EventHandler<SwipeEventArgs> Swiped;
    event EventHandler<LongPressEventArgs> LongPressing;
}

public class GestureHandler
{
    private static readonly ConditionalWeakTable<object, GestureHandler> Handlers = new();

    public GestureHandler(BindableObject owner)
    {
        Owner = owner;
        Handlers.AddOrUpdate(owner, this);
    }

    public BindableObject Owner { get; }

    /// <summary>The handler that the element's gesture events were last attached to, if any.</summary>
    public static GestureHandler? For(object element) => Handlers.TryGetValue(element, out var h) ? h : null;

    public event EventHandler<DownUpEventArgs>? Down, Up;
    public event EventHandler<TapEventArgs>? Tapping, Tapped, DoubleTapped;
    public event EventHandler<LongPressEventArgs>? LongPressing, LongPressed;
    public event EventHandler<PinchEventArgs>? Pinching, Pinched;
    public event EventHandler<PanEventArgs>? Panning, Panned;
    public event EventHandler<SwipeEventArgs>? Swiped;
    public event EventHandler<RotateEventArgs>? Rotating, Rotated;
    public event EventHandler<MouseEventArgs>? MouseEntered, MouseMoved, MouseExited;
    public event EventHandler<ScrollWheelEventArgs>? ScrollWheelChanged;

    /// <summary>
    /// Raises the named gesture (e.g. "Down", "Tapped") on the owner, then runs the owner's
    /// command for it with its parameter, or with the arguments when no parameter is set.
    /// </summary>
    public void Raise(string gesture, EventArgs args)
    {
        // These events fire only through this call, found by the name of the event's delegate
        // field, so nothing here turns touches into gestures as MR.Gestures does; a name with no
        // such event or command property raises nothing and runs nothing.
        var field = typeof(GestureHandler).GetField(gesture, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        (field?.GetValue(this) as Delegate)?.DynamicInvoke(Owner, args);
        var command = typeof(GestureHandler).GetField(gesture + "CommandProperty")?.GetValue(null) as BindableProperty;
        var parameter = typeof(GestureHandler).GetField(gesture + "CommandParameterProperty")?.GetValue(null) as BindableProperty;
        if (command != null && Owner.GetValue(command) is ICommand c)
        {
            var p = Owner.GetValue(parameter) ?? args;
            if (c.CanExecute(p)) c.Execute(p);
        }
    }

    private static BindableProperty Command(string name) => BindableProperty.Create(name, typeof(ICommand), typeof(GestureHandler));
    private static BindableProperty Parameter(string name) => BindableProperty.Create(name, typeof(object), typeof(GestureHandler));

    public static readonly BindableProperty DownCommandProperty = Command("DownCommand"), DownCommandParameterProperty = Parameter("DownCommandParameter");
    public static readonly BindableProperty UpCommandProperty = Command("UpCommand"), UpCommandParameterProperty = Parameter("UpCommandParameter");
    public static readonly BindableProperty TappingCommandProperty = Command("TappingCommand"), TappingCommandParameterProperty = Parameter("TappingCommandParameter");
    public static readonly BindableProperty TappedCommandProperty = Command("TappedCommand"), TappedCommandParameterProperty = Parameter("TappedCommandParameter");
    public static readonly BindableProperty DoubleTappedCommandProperty = Command("DoubleTappedCommand"), DoubleTappedCommandParameterProperty = Parameter("DoubleTappedCommandParameter");
    public static readonly BindableProperty LongPressingCommandProperty = Command("LongPressingCommand"), LongPressingCommandParameterProperty = Parameter("LongPressingCommandParameter");
    public static readonly BindableProperty LongPressedCommandProperty = Command("LongPressedCommand"), LongPressedCommandParameterProperty = Parameter("LongPressedCommandParameter");
    public static readonly BindableProperty PinchingCommandProperty = Command("PinchingCommand"), PinchingCommandParameterProperty = Parameter("PinchingCommandParameter");
    public static readonly BindableProperty PinchedCommandProperty = Command("PinchedCommand"), PinchedCommandParameterProperty = Parameter("PinchedCommandParameter");
    public static readonly BindableProperty PanningCommandProperty = Command("PanningCommand"), PanningCommandParameterProperty = Parameter("PanningCommandParameter");
    public static readonly BindableProperty PannedCommandProperty = Command("PannedCommand"), PannedCommandParameterProperty = Parameter("PannedCommandParameter");
    public static readonly BindableProperty SwipedCommandProperty = Command("SwipedCommand"), SwipedCommandParameterProperty = Parameter("SwipedCommandParameter");
    public static readonly BindableProperty RotatingCommandProperty = Command("RotatingCommand"), RotatingCommandParameterProperty = Parameter("RotatingCommandParameter");
    public static readonly BindableProperty RotatedCommandProperty = Command("RotatedCommand"), RotatedCommandParameterProperty = Parameter("RotatedCommandParameter");
    public static readonly BindableProperty MouseEnteredCommandProperty = Command("MouseEnteredCommand"), MouseEnteredCommandParameterProperty = Parameter("MouseEnteredCommandParameter");
    public static readonly BindableProperty MouseMovedCommandProperty = Command("MouseMovedCommand"), MouseMovedCommandParameterProperty = Parameter("MouseMovedCommandParameter");
    public static readonly BindableProperty MouseExitedCommandProperty = Command("MouseExitedCommand"), MouseExitedCommandParameterProperty = Parameter("MouseExitedCommandParameter");
    public static readonly BindableProperty ScrollWheelChangedCommandProperty = Command("ScrollWheelChangedCommand"), ScrollWheelChangedCommandParameterProperty = Parameter("ScrollWheelChangedCommandParameter");
}
