/*
 * Map that mirrors a Track's polylines into MapElements and throttles camera moves. Every region
 * move goes through MoveToRegion(Func), which runs on a background task under a lock. The first
 * request in a window is applied at once and starts a one-shot timer. Requests made while the
 * window is open overwrite a single pending slot, and the timer replays that slot when it fires.
 * CurrentRegion records each span that is applied.
 */
using System.Collections.Specialized;
using System.Reflection;
using RensaZa.Utils.Tracking;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Maps;
using Location = Microsoft.Maui.Devices.Sensors.Location;

namespace RensaZa.Views;

public class CustomMap: Microsoft.Maui.Controls.Maps.Map
{
    /// <summary>
    /// Clears all MapElements, then adds the new track's polylines in order, so element indices
    /// match Polylines indices, which PolylinesOnCollectionChanged depends on.
    /// </summary>
    public static readonly BindableProperty TrackProperty = BindableProperty.Create(
        nameof(Track),
        typeof(Track),
        typeof(CustomMap),
        propertyChanged: (bindable, oldValue, newValue) => {
            var map = ((CustomMap) bindable);
            if (oldValue is Track oldTrack)
            {
                oldTrack.Polylines.CollectionChanged -= map.PolylinesOnCollectionChanged;
            }
            
            map.MapElements.Clear();
            if (newValue is Track newTrack)
            {
                newTrack.Polylines.CollectionChanged += map.PolylinesOnCollectionChanged;
                foreach (var polyline in newTrack.Polylines)
                {
                    map.MapElements.Add(polyline);
                }
            }
        });
    
    public static readonly BindableProperty CurrentRegionProperty = BindableProperty.Create(
        nameof(CurrentRegion),
        typeof(MapSpan),
        typeof(CustomMap));

    /// <summary>
    /// Radius in meters of the span built around a followed point.
    /// </summary>
    private const int FollowRadius = 200;
    /// <summary>
    /// Window after an applied move during which further requests are deferred.
    /// </summary>
    private static readonly TimeSpan MoveToRegionDebounce = TimeSpan.FromMilliseconds(1200);
    private static readonly FieldInfo? LastMoveToRegionField = typeof(Microsoft.Maui.Controls.Maps.Map).GetField("_lastMoveToRegion", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly MethodInfo? MoveToRegionMethod = typeof(CustomMapHandler).GetMethod("MoveToRegion", BindingFlags.NonPublic | BindingFlags.Instance);
    private readonly Timer _moveToRegionDebounceTimer;
    private bool _moveToRegionBlocked;
    private Action? _scheduledMoveToRegion;
    // ReSharper disable once InconsistentlySynchronizedField
    private object _moveToRegionLock = new();

    public CustomMap()
    {
        // Both periods are infinite, so the timer stays idle until MoveToRegion arms it.
        _moveToRegionDebounceTimer = new Timer(OnMoveToRegionDebounceElapsed, null, Timeout.Infinite, Timeout.Infinite);
    }

    public MapSpan? CurrentRegion
    {
        get => (MapSpan?) GetValue(CurrentRegionProperty);
        set => SetValue(CurrentRegionProperty, value);
    }

    public Track? Track
    {
        get => (Track?) GetValue(TrackProperty);
        set => SetValue(TrackProperty, value);
    }

    /// <summary>
    /// Handles one item per change: Add inserts only the first new polyline at NewStartingIndex,
    /// and Remove drops one element. Replace and Move remove at the old index, then insert at the
    /// new one.
    /// </summary>
    private void PolylinesOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action) 
        {
            case NotifyCollectionChangedAction.Add:
                MapElements.Insert(e.NewStartingIndex, e.NewItems!.Cast<Polyline>().First());
                break;
            case NotifyCollectionChangedAction.Remove:
                MapElements.RemoveAt(e.OldStartingIndex);
                break;
            case NotifyCollectionChangedAction.Reset:
                MapElements.Clear();
                break;
            case NotifyCollectionChangedAction.Replace:
            case NotifyCollectionChangedAction.Move:
                MapElements.RemoveAt(e.OldStartingIndex);
                MapElements.Insert(e.NewStartingIndex, e.NewItems!.Cast<Polyline>().First());
                break;
            default:
                // Any action not handled above throws.
                throw new ArgumentOutOfRangeException();
        }
    }

    public void MoveToRect(GeoRect rect, bool animated = true)
    {
        // Centers on the midpoint and widens both extents by 1.2, about 10% margin per side;
        // latitudes 10 to 20 give center 15, span 12.
        var span = new MapSpan(new Location(
            (rect.Latitude1 + rect.Latitude2) / 2, 
            (rect.Longitude1 + rect.Longitude2) / 2), 
            (rect.Latitude2 - rect.Latitude1) * 1.2, 
            (rect.Longitude2 - rect.Longitude1) * 1.2);
        MoveToRegion(span, animated);
    }
    
    public void MoveToPoint(Location location, bool animated = true)
    {
        // A null location is ignored rather than moving the map.
        if (location == null)
            return;
        
        MoveToPoint(location.Latitude, location.Longitude, animated);
    }

    public void MoveToPoint(double latitude, double longitude, bool animated = true)
    {
        var span = MapSpan.FromCenterAndRadius(
            new Location(latitude, longitude),
            Distance.FromMeters(FollowRadius));

        MoveToRegion(span, animated);
    }
    
    /// <summary>
    /// The point function runs only when the move is applied, so a deferred call reads the point at
    /// timer time, not at call time.
    /// </summary>
    public void MoveToPoint(Func<(double, double)> pointFunc, bool animated = true)
    {
        MoveToRegion(() =>
        {
            var (latitude, longitude) = pointFunc();
            
            return MapSpan.FromCenterAndRadius(
                new Location(latitude, longitude),
                Distance.FromMeters(FollowRadius));
        }, animated);
    }

    public new void MoveToRegion(MapSpan mapSpan, bool animated = true)
    {
        MoveToRegion(() => mapSpan, animated);
    }

    public void MoveToRegion(Func<MapSpan> mapSpanFunc, bool animated = true)
    {
        // Returns before the move happens; the order of rapid calls depends on which task takes
        // the lock first.
        Task.Run(() =>
        {
            lock (_moveToRegionLock)
            {
                if (!_moveToRegionBlocked)
                {
                    _moveToRegionBlocked = true;
                    
                    var currentRegion = mapSpanFunc();
                    // Stores the span in the base Map's non-public last-region field, found by
                    // reflection.
                    LastMoveToRegionField!.SetValue(this, currentRegion);
                    var handler = Handler;
                    // The handler call runs on the UI thread and is not awaited. It is skipped
                    // when there is no handler, but CurrentRegion and the timer still update.
                    if (handler != null)
                        _ = Dispatcher.DispatchAsync(() => MoveToRegionMethod!.Invoke(handler, [currentRegion, animated]));
                    CurrentRegion = currentRegion;
                
                    // One-shot: fires once after 1200 ms, with no period.
                    _moveToRegionDebounceTimer.Change(MoveToRegionDebounce, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    // Replaces any earlier pending request, so only the latest survives. Calls at
                    // 0, 0.5 and 0.8 s: the first applies, the third runs at 1.2 s.
                    _scheduledMoveToRegion = () => MoveToRegion(mapSpanFunc, animated);
                }
            }
        });
    }

    private void OnMoveToRegionDebounceElapsed(object? state)
    {
        lock (_moveToRegionLock)
        {
            // Cleared before replaying, so the replayed call, or the next fresh call, is applied
            // instead of deferred.
            _moveToRegionBlocked = false;
            
            if (_scheduledMoveToRegion == null)
                return;
            
            // The replay queues a new task that takes the lock after this callback releases it,
            // then applies and re-arms the timer.
            _scheduledMoveToRegion();
            _scheduledMoveToRegion = null;
        }
    }

    public void LocationPermissionChanged()
    {
        Dispatcher.Dispatch(() =>
        {
            // Turning IsShowingUser off and back on makes the map apply it again; this has an
            // effect only when it was true.
            var wasShowingUser = IsShowingUser;
            IsShowingUser = false;
            IsShowingUser = wasShowingUser;
        });
    }
}
