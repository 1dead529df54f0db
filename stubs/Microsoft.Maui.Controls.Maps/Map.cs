// Stand-in for Microsoft.Maui.Controls.Maps / Microsoft.Maui.Maps (not served): a map view with
// elements, a user-location flag and a region; its handler moves the platform map.
using System.Collections.ObjectModel;

namespace Microsoft.Maui.Maps
{
    public readonly struct Distance
    {
        private Distance(double meters) => Meters = meters;
        public double Meters { get; }
        public double Kilometers => Meters / 1000;
        public static Distance FromMeters(double meters) => new(meters);
        public static Distance FromKilometers(double kilometers) => new(kilometers * 1000);
    }

    public class MapSpan
    {
        private const double MetersPerDegree = 111_320;

        public MapSpan(Location center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = latitudeDegrees;
            LongitudeDegrees = longitudeDegrees;
        }

        public Location Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }
        public Distance Radius => Distance.FromMeters(Math.Min(LatitudeDegrees, LongitudeDegrees) * MetersPerDegree / 2);

        public static MapSpan FromCenterAndRadius(Location center, Distance radius)
        {
            var latitude = 2 * radius.Meters / MetersPerDegree;
            var longitude = latitude / Math.Max(Math.Cos(center.Latitude * Math.PI / 180), 0.01);
            return new MapSpan(center, latitude, longitude);
        }

        public override string ToString() =>
            FormattableString.Invariant($"{Center.Latitude:0.#####},{Center.Longitude:0.#####} ±{LatitudeDegrees / 2:0.#####}°/{LongitudeDegrees / 2:0.#####}°");
    }
}

namespace Microsoft.Maui.Maps.Platform
{
    /// <summary>The platform's map: the region it shows and whether it marks the user.</summary>
    public class MapView
    {
        public MapSpan? Region { get; private set; }
        public bool ShowsUser { get; set; }
        /// <summary>
        /// The animated flag is ignored: Region changes at once, with no animation.
        /// </summary>
        public void MoveToRegion(MapSpan region, bool animated) => Region = region;
    }
}

namespace Microsoft.Maui.Maps.Handlers
{
    using Microsoft.Maui.Controls.Maps;
    using Microsoft.Maui.Handlers;
    using Microsoft.Maui.Maps.Platform;

    public class MapHandler : ViewHandler<Map, MapView>
    {
        public static readonly IPropertyMapper<Map, MapHandler> Mapper = new PropertyMapper<Map, MapHandler>(ViewMapper)
        {
            [nameof(Map.IsShowingUser)] = (handler, map) => handler.PlatformView.ShowsUser = map.IsShowingUser
        };

        public static readonly CommandMapper<Map, MapHandler> CommandMapper = new(ViewCommandMapper)
        {
            [nameof(Map.MoveToRegion)] = (handler, _, region) => handler.PlatformView.MoveToRegion((MapSpan)region!, true)
        };

        public MapHandler() : base(Mapper, CommandMapper) { }

        protected override MapView CreatePlatformView() => new();
    }
}

namespace Microsoft.Maui.Controls.Maps
{
    using Microsoft.Maui.Maps;

    public class MapElement : Element
    {
        public Color? StrokeColor { get; set; }
        public float StrokeWidth { get; set; }
    }

    public class Polyline : MapElement
    {
        public IList<Location> Geopath { get; } = new ObservableCollection<Location>();
    }

    public class Map : View
    {
        public static readonly BindableProperty IsShowingUserProperty = BindableProperty.Create(nameof(IsShowingUser), typeof(bool), typeof(Map), false);

        /// <summary>
        /// Backs VisibleRegion, which here is the last region asked for, set as soon as
        /// MoveToRegion is called even with no handler attached; in MAUI the platform map reports
        /// the region it really shows.
        /// </summary>
        private MapSpan? _lastMoveToRegion;

        public ObservableCollection<MapElement> MapElements { get; } = new();
        public bool IsShowingUser { get => (bool)GetValue(IsShowingUserProperty); set => SetValue(IsShowingUserProperty, value); }

        /// <summary>The region last asked for.</summary>
        public MapSpan? VisibleRegion => _lastMoveToRegion;

        public void MoveToRegion(MapSpan mapSpan)
        {
            _lastMoveToRegion = mapSpan;
            Handler?.Invoke(nameof(MoveToRegion), mapSpan);
        }
    }
}
