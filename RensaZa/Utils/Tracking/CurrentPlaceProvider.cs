/*
 * Keeps CurrentPlace filled with the nearest place name for the device's location while the
 * provider has been started and, if a page lifecycle was given, that lifecycle is running. Start
 * subscribes to the shared LocationService's good-location event and seeds the place from the last
 * known fix. Each update may start one background fetch from RensaZaApi, and the result is written
 * back through the dispatcher. Stop unsubscribes and clears the place.
 */
using RensaZa.Pages;
using RensaZa.Utils.Api;
using RensaZa.Utils.Service;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;

namespace RensaZa.Utils.Tracking;

public class CurrentPlaceProvider : BindableObject
{
    /// <summary>
    /// Minimum time between two fetches once a place is known.
    /// </summary>
    private static readonly TimeSpan UpdateInterval = TimeSpan.FromSeconds(10);
    
    public static readonly BindableProperty CurrentPlaceProperty =
        BindableProperty.Create(nameof(CurrentPlace), typeof(string), typeof(CurrentPlaceProvider));

    private readonly Lifecycle _pageLifecycle;
    private bool _isRunning;
    private Task _fetchNearestPlaceTask;
    private DateTime _lastUpdated = DateTime.MinValue;

    /// <summary>
    /// With no lifecycle, only Start and Stop decide whether updates are listened to.
    /// </summary>
    public CurrentPlaceProvider(Lifecycle pageLifecycle = null)
    {
        _pageLifecycle = pageLifecycle;
        if (_pageLifecycle != null)
        {
            // Re-checks the subscription each time the page's IsRunning changes, so a paused page
            // stops receiving updates.
            _pageLifecycle.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(_pageLifecycle.IsRunning))
                    UpdateLocationListener();
            };
        }
    }

    public string CurrentPlace
    {
        get => (string)GetValue(CurrentPlaceProperty);
        set => SetValue(CurrentPlaceProperty, value);
    }

    private LocationService LocationService => LocationService.Inst;

    /// <summary>
    /// With no lifecycle the page counts as running, so only _isRunning decides.
    /// </summary>
    private bool ShouldListen => _isRunning && (_pageLifecycle?.IsRunning ?? true);

    public async void Start()
    {
        _isRunning = true;
        UpdateLocationListener();
        // Fills the place from the last known fix, without waiting for a live update. Without one
        // (e.g. no permission), the live updates fill it.
        try
        {
            var loc = await Geolocation.GetLastKnownLocationAsync();
            OnLocationUpdate(null, loc);
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// Adds or removes the handler to match ShouldListen.
    /// </summary>
    private void UpdateLocationListener()
    {
        if (ShouldListen)
            LocationService.OnGoodLocationUpdate += OnLocationUpdate;
        else
            LocationService.OnGoodLocationUpdate -= OnLocationUpdate;
    }

    /// <summary>
    /// Skips an update if a fetch is still running, or if a place is known and less than 10 s have
    /// passed: with a fetch at t = 0, an update at t = 4 s is dropped and one at t = 12 s fetches
    /// again.
    /// </summary>
    private void OnLocationUpdate(object sender, Location e)
    {
        if (e == null) return;
        var now = DateTime.Now;
        if (now - _lastUpdated < UpdateInterval && CurrentPlace != null)
            return;
        if (_fetchNearestPlaceTask is { IsCompleted: false })
            return;
        // Set before the fetch runs, so a fetch that fails still counts toward the interval.
        _lastUpdated = now;
        _fetchNearestPlaceTask = Task.Run(async () =>
        {
            try
            {
                var place = await RensaZaApi.FetchNearestPlace(e.ToGeoPoint(), CurrentPlace);
                // CurrentPlace is bindable, so it is set through the dispatcher; not after Stop.
                await Dispatcher.DispatchAsync(() => { if (_isRunning) CurrentPlace = place; });
            }
            catch (Exception)
            {
                // ignored
            }
        });
    }

    public void Stop()
    {
        _isRunning = false;
        UpdateLocationListener();
        // _lastUpdated is kept, but a later Start still fetches at once, because the interval
        // check only applies while CurrentPlace is non-null.
        CurrentPlace = null;
    }
}
