/*
 * Keeps a CustomMap's viewport in line with ViewMode: Follow centres on the user's location,
 * Overview fits the current track's bounds, and None leaves the map alone. Changes to ViewMode, to
 * the map's IsVisible or Track, and to the page Lifecycle's IsRunning each re-run two steps:
 * re-evaluating the LocationService subscription and updating the viewport. Both steps work only
 * while the behaviour is attached, because each one first resolves the map from a weak reference
 * that is cleared on detach.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using RensaZa.Pages;
using RensaZa.Utils.Service;
using RensaZa.Utils.Tracking;
using RensaZa.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;

namespace RensaZa.Utils.Behaviour;

public class MapViewBehaviour : Behavior<CustomMap>
{
    public static readonly BindableProperty ViewModeProperty =
        BindableProperty.Create(
            nameof(ViewMode), // name
            typeof(ViewMode), // returnType
            typeof(CustomMap), // declaringType
            ViewMode.None, // defaultValue
            BindingMode.OneWay,
            propertyChanged: (bindable, _, _) =>
            {
                // Re-evaluates the subscription before moving, so switching to Follow starts live
                // updates and switching away stops them; the move is not forced.
                var self = (MapViewBehaviour) bindable;
                self.LocationUpdateSubscriptionChanged();
                self.UpdateViewPortInternal();
            }
        );

    public static readonly BindableProperty PageLifecycleProperty =
        BindableProperty.Create(
            nameof(PageLifecycle), // name
            typeof(Lifecycle), // returnType
            typeof(MapViewBehaviour), // declaringType
            default(Lifecycle), // defaultValue
            BindingMode.OneWay,
            propertyChanged: (bindable, oldValue, value) =>
            {
                var self = (MapViewBehaviour) bindable;
                // Unhooks the previous Lifecycle so only the currently bound one can trigger
                // updates.
                if (oldValue is Lifecycle oldLifecycle) oldLifecycle.PropertyChanged -= self.LifecyclePropertyChanged;

                if (value is Lifecycle newLifecycle) newLifecycle.PropertyChanged += self.LifecyclePropertyChanged;

                self.LocationUpdateSubscriptionChanged();
            }
        );

    private const float FollowOverscrollFactor = 2;

    /// <summary>
    /// Every use goes through TryGetTarget, so after detach the viewport and subscription logic
    /// find no map and do nothing.
    /// </summary>
    private readonly WeakReference<CustomMap> _map = new(null);
    private Location? _lastMovedToLocation;

    public ViewMode ViewMode
    {
        get => (ViewMode) GetValue(ViewModeProperty);
        set => SetValue(ViewModeProperty, value);
    }

    public Lifecycle PageLifecycle
    {
        get => (Lifecycle) GetValue(PageLifecycleProperty);
        set => SetValue(PageLifecycleProperty, value);
    }

    private static LocationService LocationService => LocationService.Inst;

    protected override void OnAttachedTo(CustomMap bindable)
    {
        _map.SetTarget(bindable);
        bindable.PropertyChanged += MapOnPropertyChanged;
        _lastMovedToLocation = null;
        // None routes through TrackChanged, which reaches UpdateViewPortInternal but makes no move
        // in that mode; Follow and Overview jump at once to the last accurate location if one is
        // known; any other enum value throws.
        switch (ViewMode)
        {
            case ViewMode.None:
                TrackChanged(bindable);
                break;
            case ViewMode.Follow or ViewMode.Overview:
                if (LocationService.LastAccurateLocation is { } location) bindable.MoveToPoint(location);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        LocationUpdateSubscriptionChanged();
        // A forced update runs last, so Overview fits the track even if the map is not yet
        // visible.
        UpdateViewPortInternal(true);
    }

    protected override void OnDetachingFrom(CustomMap bindable)
    {
        // Unhooks before clearing the target; the subscription check that follows then fails
        // TryGetTarget and unsubscribes.
        if (_map.TryGetTarget(out var map) && map is not null) map.PropertyChanged -= MapOnPropertyChanged;

        _map.SetTarget(null);
        LocationUpdateSubscriptionChanged();
    }


    private void MapOnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        var map = (CustomMap) sender;
        switch (e.PropertyName)
        {
            case nameof(map.IsVisible):
                LocationUpdateSubscriptionChanged();
                break;
            case nameof(map.Track):
                TrackChanged(map);
                LocationUpdateSubscriptionChanged();
                break;
        }
    }

    private void TrackChanged(CustomMap map)
    {
        // No track means nothing to fit, so no viewport update is made.
        if (map is null || map.Track is null) return;

        UpdateViewPortInternal();
    }

    public void UpdateViewPort() => UpdateViewPortInternal(true);

    private void UpdateViewPortInternal(bool force = false)
    {
        if (!_map.TryGetTarget(out var map)) return;

        switch (ViewMode)
        {
            case ViewMode.None:
                break;
            case ViewMode.Follow:
                // Prefers the service's last accurate fix; otherwise it asks the platform for its
                // last known location on a thread-pool task and ignores any failure.
                if (LocationService.LastAccurateLocation is { } location)
                    map.MoveToPoint(location, force);
                else
                    Task.Run(async () =>
                    {
                        try
                        {
                            map.MoveToPoint(await Geolocation.GetLastKnownLocationAsync(), force);
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    });

                break;
            case ViewMode.Overview:
                // Non-forced updates skip a hidden map; forced ones always move and do so without
                // animation, while non-forced ones animate.
                if (!force && !map.IsVisible) return;
                if (map.Track?.TrackBounds is { } bounds) 
                    map.MoveToRect(bounds, animated: !force);
                break;
        }
    }

    private void LocationUpdateSubscriptionChanged()
    {
        // A missing PageLifecycle counts as running. Updates are received only while running,
        // attached and in Follow mode, by one subscription however often this is evaluated.
        if ((PageLifecycle?.IsRunning ?? true) &&
            _map.TryGetTarget(out var map) &&
            ViewMode == ViewMode.Follow)
        {
            LocationService.OnFilteredLocationUpdate -= FilteredLocationUpdate;
            LocationService.OnFilteredLocationUpdate += FilteredLocationUpdate;
        }
        else
        {
            LocationService.OnFilteredLocationUpdate -= FilteredLocationUpdate;
            _lastMovedToLocation = null;
        }
    }

    /// <summary>
    /// ViewMode is checked again because an update can arrive after the mode has changed; each
    /// filtered fix forces the move.
    /// </summary>
    private void FilteredLocationUpdate(object? sender, Location filteredResult)
    {
        var foundMap = _map.TryGetTarget(out var map) && map is not null;

        if (foundMap && ViewMode == ViewMode.Follow) map.MoveToPoint(filteredResult, true);
    }

    private void LifecyclePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(Lifecycle.IsRunning))
            return;

        // On resume the viewport is refreshed with force before the subscription is restored; on
        // pause only the subscription is re-evaluated, which drops it.
        if (((Lifecycle) sender).IsRunning)
        {
            _lastMovedToLocation = null;
            UpdateViewPortInternal(true);
        }

        LocationUpdateSubscriptionChanged();
    }
}
