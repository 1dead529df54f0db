using GeolocatorPlugin;
using GeolocatorPlugin.Abstractions;

namespace RensaZa.Utils.Service;

/// <summary>
/// Listens to the GPS while the platform's location service runs or somebody subscribes, and hands
/// on accurate fixes (OnGoodLocationUpdate) and those that moved far enough to recentre the map
/// (OnFilteredLocationUpdate).
/// </summary>
public class LocationService
{
    private const double GoodAccuracyMeters = 30;
    private const double FilterDistanceMeters = 10;

    private readonly object _lock = new();
    private EventHandler<Location>? _onGoodLocationUpdate, _onFilteredLocationUpdate;
    private bool _serviceRunning;
    private bool _listening;
    private bool _audioInfoEnabled;
    private Location? _lastFiltered;

    public static LocationService Inst { get; } = new();

    public Location? LastAccurateLocation { get; private set; }

    /// <summary>When on, the fixes' accuracy is announced by speech.</summary>
    public bool IsAudioInfoEnabled
    {
        get => _audioInfoEnabled;
        set
        {
            _audioInfoEnabled = value;
            Speak(value ? "Audioinformation ein" : "Audioinformation aus");
        }
    }

    public event EventHandler<Location> OnGoodLocationUpdate
    {
        add { lock (_lock) _onGoodLocationUpdate += value; UpdateListening(); }
        remove { lock (_lock) _onGoodLocationUpdate -= value; UpdateListening(); }
    }

    public event EventHandler<Location> OnFilteredLocationUpdate
    {
        add { lock (_lock) _onFilteredLocationUpdate += value; UpdateListening(); }
        remove { lock (_lock) _onFilteredLocationUpdate -= value; UpdateListening(); }
    }

    /// <summary>Called by the platform's foreground location service.</summary>
    public static void Start()
    {
        Inst._serviceRunning = true;
        Inst.UpdateListening();
    }

    public static void Stop()
    {
        Inst._serviceRunning = false;
        Inst.UpdateListening();
    }

    /// <summary>Tries to listen again after the location permission was granted.</summary>
    public void LocationPermissionChanged()
    {
        lock (_lock) _listening = false;
        UpdateListening();
    }

    private async void UpdateListening()
    {
        bool wanted;
        lock (_lock)
        {
            wanted = _serviceRunning || _onGoodLocationUpdate != null || _onFilteredLocationUpdate != null;
            if (wanted == _listening)
                return;
            _listening = wanted;
        }

        var geolocator = CrossGeolocator.Current;
        try
        {
            if (wanted)
            {
                if (await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
                {
                    lock (_lock) _listening = false;
                    return;
                }
                geolocator.PositionChanged -= OnPositionChanged;
                geolocator.PositionChanged += OnPositionChanged;
                await geolocator.StartListeningAsync(TimeSpan.FromSeconds(1), 1, true);
            }
            else
            {
                geolocator.PositionChanged -= OnPositionChanged;
                await geolocator.StopListeningAsync();
            }
        }
        catch (Exception e)
        {
            LogUtils.Log($"Location listening could not be changed: {e}");
        }
    }

    private void OnPositionChanged(object? sender, PositionEventArgs e)
    {
        var location = e.Position.ToLocation();
        if (location.Accuracy is not { } accuracy || accuracy > GoodAccuracyMeters)
            return;

        LastAccurateLocation = location;
        _onGoodLocationUpdate?.Invoke(this, location);
        if (_audioInfoEnabled)
            Speak($"Genauigkeit {Math.Round(accuracy)} Meter");

        if (_lastFiltered is null || _lastFiltered.CalculateDistance(location, DistanceUnits.Kilometers) * 1000 >= FilterDistanceMeters)
        {
            _lastFiltered = location;
            _onFilteredLocationUpdate?.Invoke(this, location);
        }
    }

    private static void Speak(string text) => Task.Run(async () =>
    {
        try
        {
            await TextToSpeech.Default.SpeakAsync(text);
        }
        catch (Exception e)
        {
            LogUtils.Log($"Speech failed: {e.Message}");
        }
    });
}
