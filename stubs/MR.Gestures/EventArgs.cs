// Stand-in for MR.Gestures (not served): the gesture event arguments the app reads.
namespace MR.Gestures;

/// <summary>NotClear and NotSet both mean "no direction" (0).</summary>
public enum Direction { NotClear = 0, NotSet = 0, Left = 1, Right = 2, Up = 3, Down = 4 }

public class GestureEventArgs : EventArgs
{
    /// <summary>Point of the touch in the element's own coordinates.</summary>
    public Point Center { get; init; }
    public bool Cancelled { get; init; }
}

public class DownUpEventArgs : GestureEventArgs { }
public class TapEventArgs : GestureEventArgs { }
public class LongPressEventArgs : GestureEventArgs { }
public class PinchEventArgs : GestureEventArgs { }
public class PanEventArgs : GestureEventArgs { }
public class RotateEventArgs : GestureEventArgs { }
public class MouseEventArgs : GestureEventArgs { }
public class ScrollWheelEventArgs : GestureEventArgs { }

public class SwipeEventArgs : GestureEventArgs
{
    public Direction Direction { get; init; }
    public Point TotalDistance { get; init; }
}
