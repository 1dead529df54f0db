/*
 * Lets code or XAML handle touch and mouse gestures on a border element, either through .NET
 * events or through bindable command properties. Each event is a custom accessor that passes the
 * subscriber on to one lazily created GestureHandler owned by this element, then raises a property
 * change named after the event. Each command and command-parameter property reuses the matching
 * static BindableProperty from GestureHandler, so the values sit in this element's bindable
 * storage under the handler's own keys. The same trio of event, command and parameter repeats for
 * each of the 18 gestures, and nothing in this class raises any of them itself.
 */
using Microsoft.Maui.Controls;
using MR.Gestures;
using System;
using System.Windows.Input;

namespace RensaZa.Views
{
    /// <summary>
    /// Apart from the interface declaration, the members below are the class's only additions to
    /// the library's Border, and the handler reference is its only field.
    /// </summary>
    public class GestureBorder : MR.Gestures.Border, MR.Gestures.IGestureAwareControl
    {
        /// <summary>
        /// Stays null until GestureHandler is first read and is never reset afterwards, so one
        /// handler instance serves the element for its whole lifetime.
        /// </summary>
        private GestureHandler _gestureHandler;

        /// <summary>
        /// Creates the handler on first access, passing this element to it, and returns the cached
        /// instance on every later access. Any event subscription below is enough to create the
        /// handler, while setting only command properties never reads this property and so does not
        /// create it.
        /// </summary>
        public GestureHandler GestureHandler => _gestureHandler ?? (_gestureHandler = new GestureHandler(this));

        #region Down event

        /// <summary>
        /// Down sets the pattern every event here follows: this class has no backing delegate
        /// field, so adding and removing only change the handler's list, and raising the event is
        /// left to the handler.
        /// </summary>
        public event EventHandler<DownUpEventArgs> Down
        {
            add
            {
                // Inside instance accessors the name GestureHandler binds to the lazy property
                // above, so this line creates the handler if needed before subscribing.
                GestureHandler.Down += value;
                // Notifies after the handler has been updated, so anything reacting to the
                // PropertyChanged notice for this event name already sees the new subscription.
                this.OnPropertyChanged(nameof(Down));
            }
            remove
            {
                // Removal reaches the same handler instance as addition because the property never
                // replaces it, so a delegate added earlier is taken off the right list.
                GestureHandler.Down -= value;
                // Raised on every remove without a check, even when the delegate being removed was
                // never attached.
                this.OnPropertyChanged(nameof(Down));
            }
        }

        /// <summary>
        /// In a static initializer the same name resolves to the GestureHandler type, because the
        /// property and its type share a name. The field holds the handler's own BindableProperty
        /// object, not a new registration, so DownCommand and a read of
        /// GestureHandler.DownCommandProperty from this element see the same stored value.
        /// </summary>
        public static readonly BindableProperty DownCommandProperty = GestureHandler.DownCommandProperty;

        /// <summary>
        /// Reads cast the stored object to ICommand and writes go through SetValue, so bindings,
        /// styles and direct assignment all land in the same slot. When nothing was set, the getter
        /// returns the default defined with the shared property.
        /// </summary>
        public ICommand DownCommand
        {
            get => (ICommand)GetValue(DownCommandProperty);
            set => SetValue(DownCommandProperty, value);
        }

        /// <summary>
        /// Kept separate from the command so a binding can supply the parameter on its own; like
        /// the command, it is stored on this element, not on the handler instance.
        /// </summary>
        public static readonly BindableProperty DownCommandParameterProperty =
            GestureHandler.DownCommandParameterProperty;

        /// <summary>
        /// Returned as a plain object with no cast, so whatever was stored, null included, comes
        /// back unchanged.
        /// </summary>
        public object DownCommandParameter
        {
            get => GetValue(DownCommandParameterProperty);
            set => SetValue(DownCommandParameterProperty, value);
        }

        #endregion Down event

        #region Up event

        /// <summary>
        /// Up takes the same DownUpEventArgs as Down, so one method with that signature can be
        /// attached to both events.
        /// </summary>
        public event EventHandler<DownUpEventArgs> Up
        {
            add
            {
                GestureHandler.Up += value;
                this.OnPropertyChanged(nameof(Up));
            }
            remove
            {
                GestureHandler.Up -= value;
                this.OnPropertyChanged(nameof(Up));
            }
        }

        /// <summary>
        /// Shares the handler's static key as with Down; writing UpCommand touches only the static
        /// field of the type and never creates the handler instance.
        /// </summary>
        public static readonly BindableProperty UpCommandProperty = GestureHandler.UpCommandProperty;

        public ICommand UpCommand
        {
            get => (ICommand)GetValue(UpCommandProperty);
            set => SetValue(UpCommandProperty, value);
        }

        public static readonly BindableProperty UpCommandParameterProperty = GestureHandler.UpCommandParameterProperty;

        public object UpCommandParameter
        {
            get => GetValue(UpCommandParameterProperty);
            set => SetValue(UpCommandParameterProperty, value);
        }

        #endregion Up event

        #region Tapping event

        /// <summary>
        /// Tapping, Tapped and DoubleTapped all use TapEventArgs, so one method of that signature
        /// fits any of the three. The accessors differ only in which handler event they forward to
        /// and which name they announce.
        /// </summary>
        public event EventHandler<TapEventArgs> Tapping
        {
            add
            {
                GestureHandler.Tapping += value;
                this.OnPropertyChanged(nameof(Tapping));
            }
            remove
            {
                GestureHandler.Tapping -= value;
                this.OnPropertyChanged(nameof(Tapping));
            }
        }

        /// <summary>
        /// As elsewhere, binding this property alone leaves the handler instance uncreated; only
        /// subscribing to an event or reading GestureHandler creates it.
        /// </summary>
        public static readonly BindableProperty TappingCommandProperty = GestureHandler.TappingCommandProperty;

        public ICommand TappingCommand
        {
            get => (ICommand)GetValue(TappingCommandProperty);
            set => SetValue(TappingCommandProperty, value);
        }

        public static readonly BindableProperty TappingCommandParameterProperty =
            GestureHandler.TappingCommandParameterProperty;

        public object TappingCommandParameter
        {
            get => GetValue(TappingCommandParameterProperty);
            set => SetValue(TappingCommandParameterProperty, value);
        }

        #endregion Tapping event

        #region Tapped event

        public event EventHandler<TapEventArgs> Tapped
        {
            add
            {
                GestureHandler.Tapped += value;
                this.OnPropertyChanged(nameof(Tapped));
            }
            remove
            {
                GestureHandler.Tapped -= value;
                this.OnPropertyChanged(nameof(Tapped));
            }
        }

        public static readonly BindableProperty TappedCommandProperty = GestureHandler.TappedCommandProperty;

        public ICommand TappedCommand
        {
            get => (ICommand)GetValue(TappedCommandProperty);
            set => SetValue(TappedCommandProperty, value);
        }

        public static readonly BindableProperty TappedCommandParameterProperty =
            GestureHandler.TappedCommandParameterProperty;

        public object TappedCommandParameter
        {
            get => GetValue(TappedCommandParameterProperty);
            set => SetValue(TappedCommandParameterProperty, value);
        }

        #endregion Tapped event

        #region DoubleTapped event

        /// <summary>
        /// The nameof argument must match the event being changed. If a block is copied without
        /// updating both the forwarded event and the announced name, observers are told about the
        /// wrong gesture.
        /// </summary>
        public event EventHandler<TapEventArgs> DoubleTapped
        {
            add
            {
                GestureHandler.DoubleTapped += value;
                this.OnPropertyChanged(nameof(DoubleTapped));
            }
            remove
            {
                GestureHandler.DoubleTapped -= value;
                this.OnPropertyChanged(nameof(DoubleTapped));
            }
        }

        public static readonly BindableProperty DoubleTappedCommandProperty =
            GestureHandler.DoubleTappedCommandProperty;

        public ICommand DoubleTappedCommand
        {
            get => (ICommand)GetValue(DoubleTappedCommandProperty);
            set => SetValue(DoubleTappedCommandProperty, value);
        }

        public static readonly BindableProperty DoubleTappedCommandParameterProperty =
            GestureHandler.DoubleTappedCommandParameterProperty;

        public object DoubleTappedCommandParameter
        {
            get => GetValue(DoubleTappedCommandParameterProperty);
            set => SetValue(DoubleTappedCommandParameterProperty, value);
        }

        #endregion DoubleTapped event

        #region LongPressing event

        /// <summary>
        /// LongPressing and LongPressed share LongPressEventArgs, in the same pair pattern as
        /// Tapping and Tapped.
        /// </summary>
        public event EventHandler<LongPressEventArgs> LongPressing
        {
            add
            {
                GestureHandler.LongPressing += value;
                this.OnPropertyChanged(nameof(LongPressing));
            }
            remove
            {
                GestureHandler.LongPressing -= value;
                this.OnPropertyChanged(nameof(LongPressing));
            }
        }

        public static readonly BindableProperty LongPressingCommandProperty =
            GestureHandler.LongPressingCommandProperty;

        public ICommand LongPressingCommand
        {
            get => (ICommand)GetValue(LongPressingCommandProperty);
            set => SetValue(LongPressingCommandProperty, value);
        }

        public static readonly BindableProperty LongPressingCommandParameterProperty =
            GestureHandler.LongPressingCommandParameterProperty;

        public object LongPressingCommandParameter
        {
            get => GetValue(LongPressingCommandParameterProperty);
            set => SetValue(LongPressingCommandParameterProperty, value);
        }

        #endregion LongPressing event

        #region LongPressed event

        public event EventHandler<LongPressEventArgs> LongPressed
        {
            add
            {
                GestureHandler.LongPressed += value;
                this.OnPropertyChanged(nameof(LongPressed));
            }
            remove
            {
                GestureHandler.LongPressed -= value;
                this.OnPropertyChanged(nameof(LongPressed));
            }
        }

        public static readonly BindableProperty LongPressedCommandProperty = GestureHandler.LongPressedCommandProperty;

        public ICommand LongPressedCommand
        {
            get => (ICommand)GetValue(LongPressedCommandProperty);
            set => SetValue(LongPressedCommandProperty, value);
        }

        public static readonly BindableProperty LongPressedCommandParameterProperty =
            GestureHandler.LongPressedCommandParameterProperty;

        public object LongPressedCommandParameter
        {
            get => GetValue(LongPressedCommandParameterProperty);
            set => SetValue(LongPressedCommandParameterProperty, value);
        }

        #endregion LongPressed event

        #region Pinching event

        /// <summary>
        /// Pinching and Pinched share PinchEventArgs. Since this class stores no gesture data, any
        /// state kept between the two events lives in the handler.
        /// </summary>
        public event EventHandler<PinchEventArgs> Pinching
        {
            add
            {
                GestureHandler.Pinching += value;
                this.OnPropertyChanged(nameof(Pinching));
            }
            remove
            {
                GestureHandler.Pinching -= value;
                this.OnPropertyChanged(nameof(Pinching));
            }
        }

        /// <summary>
        /// Like every command key here, this is the handler's field reused, so a style or binding
        /// that targets PinchingCommand on this element resolves to the shared property.
        /// </summary>
        public static readonly BindableProperty PinchingCommandProperty = GestureHandler.PinchingCommandProperty;

        public ICommand PinchingCommand
        {
            get => (ICommand)GetValue(PinchingCommandProperty);
            set => SetValue(PinchingCommandProperty, value);
        }

        public static readonly BindableProperty PinchingCommandParameterProperty =
            GestureHandler.PinchingCommandParameterProperty;

        public object PinchingCommandParameter
        {
            get => GetValue(PinchingCommandParameterProperty);
            set => SetValue(PinchingCommandParameterProperty, value);
        }

        #endregion Pinching event

        #region Pinched event

        public event EventHandler<PinchEventArgs> Pinched
        {
            add
            {
                GestureHandler.Pinched += value;
                this.OnPropertyChanged(nameof(Pinched));
            }
            remove
            {
                GestureHandler.Pinched -= value;
                this.OnPropertyChanged(nameof(Pinched));
            }
        }

        public static readonly BindableProperty PinchedCommandProperty = GestureHandler.PinchedCommandProperty;

        public ICommand PinchedCommand
        {
            get => (ICommand)GetValue(PinchedCommandProperty);
            set => SetValue(PinchedCommandProperty, value);
        }

        public static readonly BindableProperty PinchedCommandParameterProperty =
            GestureHandler.PinchedCommandParameterProperty;

        public object PinchedCommandParameter
        {
            get => GetValue(PinchedCommandParameterProperty);
            set => SetValue(PinchedCommandParameterProperty, value);
        }

        #endregion Pinched event

        #region Panning event

        /// <summary>
        /// Panning and Panned share PanEventArgs and follow the same forward-then-notify order as
        /// every other accessor.
        /// </summary>
        public event EventHandler<PanEventArgs> Panning
        {
            add
            {
                GestureHandler.Panning += value;
                this.OnPropertyChanged(nameof(Panning));
            }
            remove
            {
                GestureHandler.Panning -= value;
                this.OnPropertyChanged(nameof(Panning));
            }
        }

        public static readonly BindableProperty PanningCommandProperty = GestureHandler.PanningCommandProperty;

        public ICommand PanningCommand
        {
            get => (ICommand)GetValue(PanningCommandProperty);
            set => SetValue(PanningCommandProperty, value);
        }

        public static readonly BindableProperty PanningCommandParameterProperty =
            GestureHandler.PanningCommandParameterProperty;

        public object PanningCommandParameter
        {
            get => GetValue(PanningCommandParameterProperty);
            set => SetValue(PanningCommandParameterProperty, value);
        }

        #endregion Panning event

        #region Panned event

        public event EventHandler<PanEventArgs> Panned
        {
            add
            {
                GestureHandler.Panned += value;
                this.OnPropertyChanged(nameof(Panned));
            }
            remove
            {
                GestureHandler.Panned -= value;
                this.OnPropertyChanged(nameof(Panned));
            }
        }

        public static readonly BindableProperty PannedCommandProperty = GestureHandler.PannedCommandProperty;

        public ICommand PannedCommand
        {
            get => (ICommand)GetValue(PannedCommandProperty);
            set => SetValue(PannedCommandProperty, value);
        }

        public static readonly BindableProperty PannedCommandParameterProperty =
            GestureHandler.PannedCommandParameterProperty;

        public object PannedCommandParameter
        {
            get => GetValue(PannedCommandParameterProperty);
            set => SetValue(PannedCommandParameterProperty, value);
        }

        #endregion Panned event

        #region Swiped event

        /// <summary>
        /// Swiped has no counterpart event here and is the only one using SwipeEventArgs.
        /// </summary>
        public event EventHandler<SwipeEventArgs> Swiped
        {
            add
            {
                GestureHandler.Swiped += value;
                this.OnPropertyChanged(nameof(Swiped));
            }
            remove
            {
                GestureHandler.Swiped -= value;
                this.OnPropertyChanged(nameof(Swiped));
            }
        }

        public static readonly BindableProperty SwipedCommandProperty = GestureHandler.SwipedCommandProperty;

        public ICommand SwipedCommand
        {
            get => (ICommand)GetValue(SwipedCommandProperty);
            set => SetValue(SwipedCommandProperty, value);
        }

        public static readonly BindableProperty SwipedCommandParameterProperty =
            GestureHandler.SwipedCommandParameterProperty;

        public object SwipedCommandParameter
        {
            get => GetValue(SwipedCommandParameterProperty);
            set => SetValue(SwipedCommandParameterProperty, value);
        }

        #endregion Swiped event

        #region Rotating event

        /// <summary>
        /// Rotating and Rotated share RotateEventArgs, in the same pattern as the pinch and pan
        /// pairs.
        /// </summary>
        public event EventHandler<RotateEventArgs> Rotating
        {
            add
            {
                GestureHandler.Rotating += value;
                this.OnPropertyChanged(nameof(Rotating));
            }
            remove
            {
                GestureHandler.Rotating -= value;
                this.OnPropertyChanged(nameof(Rotating));
            }
        }

        public static readonly BindableProperty RotatingCommandProperty = GestureHandler.RotatingCommandProperty;

        public ICommand RotatingCommand
        {
            get => (ICommand)GetValue(RotatingCommandProperty);
            set => SetValue(RotatingCommandProperty, value);
        }

        public static readonly BindableProperty RotatingCommandParameterProperty =
            GestureHandler.RotatingCommandParameterProperty;

        public object RotatingCommandParameter
        {
            get => GetValue(RotatingCommandParameterProperty);
            set => SetValue(RotatingCommandParameterProperty, value);
        }

        #endregion Rotating event

        #region Rotated event

        public event EventHandler<RotateEventArgs> Rotated
        {
            add
            {
                GestureHandler.Rotated += value;
                this.OnPropertyChanged(nameof(Rotated));
            }
            remove
            {
                GestureHandler.Rotated -= value;
                this.OnPropertyChanged(nameof(Rotated));
            }
        }

        public static readonly BindableProperty RotatedCommandProperty = GestureHandler.RotatedCommandProperty;

        public ICommand RotatedCommand
        {
            get => (ICommand)GetValue(RotatedCommandProperty);
            set => SetValue(RotatedCommandProperty, value);
        }

        public static readonly BindableProperty RotatedCommandParameterProperty =
            GestureHandler.RotatedCommandParameterProperty;

        public object RotatedCommandParameter
        {
            get => GetValue(RotatedCommandParameterProperty);
            set => SetValue(RotatedCommandParameterProperty, value);
        }

        #endregion Rotated event

        #region MouseEntered event

        /// <summary>
        /// The argument type carries its namespace so the name resolves to the gesture library's
        /// MouseEventArgs; MouseEntered, MouseMoved and MouseExited all use it.
        /// </summary>
        public event EventHandler<MR.Gestures.MouseEventArgs> MouseEntered
        {
            add
            {
                GestureHandler.MouseEntered += value;
                this.OnPropertyChanged(nameof(MouseEntered));
            }
            remove
            {
                GestureHandler.MouseEntered -= value;
                this.OnPropertyChanged(nameof(MouseEntered));
            }
        }

        public static readonly BindableProperty MouseEnteredCommandProperty =
            GestureHandler.MouseEnteredCommandProperty;

        public ICommand MouseEnteredCommand
        {
            get => (ICommand)GetValue(MouseEnteredCommandProperty);
            set => SetValue(MouseEnteredCommandProperty, value);
        }

        public static readonly BindableProperty MouseEnteredCommandParameterProperty =
            GestureHandler.MouseEnteredCommandParameterProperty;

        public object MouseEnteredCommandParameter
        {
            get => GetValue(MouseEnteredCommandParameterProperty);
            set => SetValue(MouseEnteredCommandParameterProperty, value);
        }

        #endregion MouseEntered event

        #region MouseMoved event

        public event EventHandler<MR.Gestures.MouseEventArgs> MouseMoved
        {
            add
            {
                GestureHandler.MouseMoved += value;
                this.OnPropertyChanged(nameof(MouseMoved));
            }
            remove
            {
                GestureHandler.MouseMoved -= value;
                this.OnPropertyChanged(nameof(MouseMoved));
            }
        }

        /// <summary>
        /// Writing MouseMovedCommand stores the value on this element only; the setter does not
        /// touch the handler instance, whether or not it exists yet.
        /// </summary>
        public static readonly BindableProperty MouseMovedCommandProperty = GestureHandler.MouseMovedCommandProperty;

        public ICommand MouseMovedCommand
        {
            get => (ICommand)GetValue(MouseMovedCommandProperty);
            set => SetValue(MouseMovedCommandProperty, value);
        }

        public static readonly BindableProperty MouseMovedCommandParameterProperty =
            GestureHandler.MouseMovedCommandParameterProperty;

        public object MouseMovedCommandParameter
        {
            get => GetValue(MouseMovedCommandParameterProperty);
            set => SetValue(MouseMovedCommandParameterProperty, value);
        }

        #endregion MouseMoved event

        #region MouseExited event

        public event EventHandler<MR.Gestures.MouseEventArgs> MouseExited
        {
            add
            {
                GestureHandler.MouseExited += value;
                this.OnPropertyChanged(nameof(MouseExited));
            }
            remove
            {
                GestureHandler.MouseExited -= value;
                this.OnPropertyChanged(nameof(MouseExited));
            }
        }

        public static readonly BindableProperty MouseExitedCommandProperty = GestureHandler.MouseExitedCommandProperty;

        public ICommand MouseExitedCommand
        {
            get => (ICommand)GetValue(MouseExitedCommandProperty);
            set => SetValue(MouseExitedCommandProperty, value);
        }

        public static readonly BindableProperty MouseExitedCommandParameterProperty =
            GestureHandler.MouseExitedCommandParameterProperty;

        public object MouseExitedCommandParameter
        {
            get => GetValue(MouseExitedCommandParameterProperty);
            set => SetValue(MouseExitedCommandParameterProperty, value);
        }

        #endregion MouseExited event

        #region ScrollWheelChanged event

        /// <summary>
        /// ScrollWheelChanged is the only event using ScrollWheelEventArgs. A new gesture would
        /// need all three members here plus a matching pair of static keys on GestureHandler, since
        /// this class defines no keys of its own.
        /// </summary>
        public event EventHandler<ScrollWheelEventArgs> ScrollWheelChanged
        {
            add
            {
                GestureHandler.ScrollWheelChanged += value;
                this.OnPropertyChanged(nameof(ScrollWheelChanged));
            }
            remove
            {
                GestureHandler.ScrollWheelChanged -= value;
                this.OnPropertyChanged(nameof(ScrollWheelChanged));
            }
        }

        public static readonly BindableProperty ScrollWheelChangedCommandProperty =
            GestureHandler.ScrollWheelChangedCommandProperty;

        public ICommand ScrollWheelChangedCommand
        {
            get => (ICommand)GetValue(ScrollWheelChangedCommandProperty);
            set => SetValue(ScrollWheelChangedCommandProperty, value);
        }

        public static readonly BindableProperty ScrollWheelChangedCommandParameterProperty =
            GestureHandler.ScrollWheelChangedCommandParameterProperty;

        /// <summary>
        /// As with every parameter property, the getter returns the stored object as is and leaves
        /// any conversion to the code that consumes it.
        /// </summary>
        public object ScrollWheelChangedCommandParameter
        {
            get => GetValue(ScrollWheelChangedCommandParameterProperty);
            set => SetValue(ScrollWheelChangedCommandParameterProperty, value);
        }

        #endregion ScrollWheelChanged event
    }
}
