// Stand-in for GeolocatorPlugin (not served): position updates from the device's GPS.
using GeolocatorPlugin.Abstractions;

namespace GeolocatorPlugin.Abstractions
{
    public class Position
    {
        public double Latitude { get; init; }
        public double Longitude { get; init; }
        public double Accuracy { get; init; }
        public double Altitude { get; init; }
        public DateTimeOffset Timestamp { get; init; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position) => Position = position;
        public Position Position { get; }
    }

    public interface IGeolocator
    {
        bool IsListening { get; }
        event EventHandler<PositionEventArgs> PositionChanged;
        Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false);
        Task<bool> StopListeningAsync();
    }
}

namespace GeolocatorPlugin
{
    public static class CrossGeolocator
    {
        public static bool IsSupported => true;
        public static IGeolocator Current => Geolocator.Instance;
    }

    public class Geolocator : IGeolocator
    {
        internal static Geolocator Instance { get; } = new();
        private double _minimumDistance;
        private Position? _last;

        public bool IsListening { get; private set; }
        public event EventHandler<PositionEventArgs>? PositionChanged;

        /// <summary>
        /// minimumTime and includeHeading are ignored here, and only minimumDistance filters fixes;
        /// the plugin passes the minimum time on to the platform's location updates.
        /// </summary>
        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false)
        {
            _minimumDistance = minimumDistance;
            _last = null;
            IsListening = true;
            return Task.FromResult(true);
        }

        public Task<bool> StopListeningAsync()
        {
            IsListening = false;
            return Task.FromResult(true);
        }

        /// <summary>A fix from the GPS; passed on while listening and moved at least the minimum distance.</summary>
        public static void OnPosition(Position position)
        {
            var self = Instance;
            if (!self.IsListening) return;
            if (self._last != null && Location.CalculateDistance(self._last.Latitude, self._last.Longitude,
                    position.Latitude, position.Longitude, DistanceUnits.Kilometers) * 1000 < self._minimumDistance) return;
            self._last = position;
            self.PositionChanged?.Invoke(self, new PositionEventArgs(position));
        }
    }
}

namespace Plugin.Permissions.Abstractions
{
    public enum Permission { Unknown, Calendar, Camera, Contacts, Location, LocationAlways, LocationWhenInUse, Microphone, Phone, Photos, Storage }

    public interface IPermissions
    {
        bool OpenAppSettings();
    }
}

namespace Plugin.Permissions
{
    using Android.Content;
    using Plugin.Permissions.Abstractions;

    public static class CrossPermissions
    {
        public static IPermissions Current { get; } = new PermissionsImplementation();
    }

    internal class PermissionsImplementation : IPermissions
    {
        public bool OpenAppSettings()
        {
            var context = Android.App.Application.Context;
            context.StartActivity(new Intent(Android.Provider.Settings.ActionApplicationDetailsSettings,
                Android.Net.Uri.FromParts("package", context.PackageName, null)).AddFlags(ActivityFlags.NewTask));
            return true;
        }
    }
}
