// Stand-in for MR.Gestures (not served): MAUI controls that report gestures.
namespace MR.Gestures;

/// <summary>
/// Only Down, Up, Swiped and LongPressing are offered, each routed to a GestureHandler made on the
/// first subscription; MR.Gestures controls also raise tap, pinch, pan, rotate and mouse gestures.
/// </summary>
public class AbsoluteLayout : Microsoft.Maui.Controls.AbsoluteLayout, IGestureAwareControl
{
    private GestureHandler? _handler;
    private GestureHandler Gestures => _handler ??= new GestureHandler(this);
    public event EventHandler<DownUpEventArgs> Down { add => Gestures.Down += value; remove => Gestures.Down -= value; }
    public event EventHandler<DownUpEventArgs> Up { add => Gestures.Up += value; remove => Gestures.Up -= value; }
    public event EventHandler<SwipeEventArgs> Swiped { add => Gestures.Swiped += value; remove => Gestures.Swiped -= value; }
    public event EventHandler<LongPressEventArgs> LongPressing { add => Gestures.LongPressing += value; remove => Gestures.LongPressing -= value; }
}

public class Grid : Microsoft.Maui.Controls.Grid, IGestureAwareControl
{
    private GestureHandler? _handler;
    private GestureHandler Gestures => _handler ??= new GestureHandler(this);
    public event EventHandler<DownUpEventArgs> Down { add => Gestures.Down += value; remove => Gestures.Down -= value; }
    public event EventHandler<DownUpEventArgs> Up { add => Gestures.Up += value; remove => Gestures.Up -= value; }
    public event EventHandler<SwipeEventArgs> Swiped { add => Gestures.Swiped += value; remove => Gestures.Swiped -= value; }
    public event EventHandler<LongPressEventArgs> LongPressing { add => Gestures.LongPressing += value; remove => Gestures.LongPressing -= value; }
}

public class Image : Microsoft.Maui.Controls.Image, IGestureAwareControl
{
    private GestureHandler? _handler;
    private GestureHandler Gestures => _handler ??= new GestureHandler(this);
    public event EventHandler<DownUpEventArgs> Down { add => Gestures.Down += value; remove => Gestures.Down -= value; }
    public event EventHandler<DownUpEventArgs> Up { add => Gestures.Up += value; remove => Gestures.Up -= value; }
    public event EventHandler<SwipeEventArgs> Swiped { add => Gestures.Swiped += value; remove => Gestures.Swiped -= value; }
    public event EventHandler<LongPressEventArgs> LongPressing { add => Gestures.LongPressing += value; remove => Gestures.LongPressing -= value; }
}

public class Frame : Microsoft.Maui.Controls.Frame, IGestureAwareControl
{
    private GestureHandler? _handler;
    private GestureHandler Gestures => _handler ??= new GestureHandler(this);
    public event EventHandler<DownUpEventArgs> Down { add => Gestures.Down += value; remove => Gestures.Down -= value; }
    public event EventHandler<DownUpEventArgs> Up { add => Gestures.Up += value; remove => Gestures.Up -= value; }
    public event EventHandler<SwipeEventArgs> Swiped { add => Gestures.Swiped += value; remove => Gestures.Swiped -= value; }
    public event EventHandler<LongPressEventArgs> LongPressing { add => Gestures.LongPressing += value; remove => Gestures.LongPressing -= value; }
}

/// <summary>Derived controls (GestureBorder) bring their own GestureHandler.</summary>
public class Border : Microsoft.Maui.Controls.Border { }

public class WebView : Microsoft.Maui.Controls.WebView { }
