/*
 * An immutable latitude/longitude pair in degrees, with near-exact equality, distance in
 * kilometres, conversion to a MAUI Location, and component-wise arithmetic.
 */
using Microsoft.Maui.Devices.Sensors;

namespace RensaZa.Utils.Tracking;

public class GeoPoint
{
    public GeoPoint(GeoPoint latLng) : this(latLng.Latitude, latLng.Longitude)
    {
    }

    public GeoPoint(double latitude, double longitude)
    {
        Latitude = latitude;
        Longitude = longitude;
    }

    public double Latitude { get; }
    public double Longitude { get; }

    public override bool Equals(object obj)
    {
        if (obj is not GeoPoint o) return false;
        
        // float.Epsilon is the smallest positive float, about 1.4e-45, so only differences below
        // that count as equal.
        const double tolerate = float.Epsilon;
        return Math.Abs(Latitude - o.Latitude) < tolerate && Math.Abs(Longitude - o.Longitude) < tolerate;
    }

    public override int GetHashCode() => (Latitude.GetHashCode() * 397) ^ Longitude.GetHashCode();

    public double CalculateDistance(GeoPoint o) =>
        Location.CalculateDistance(Latitude, Longitude, o.Latitude, o.Longitude, DistanceUnits.Kilometers);

    public Location ToLocation() => new(Latitude, Longitude);

    /// <summary>
    /// Adds raw degrees with no wrapping or clamping: (10, 20) + (1, 2) gives (11, 22).
    /// </summary>
    public static GeoPoint operator +(GeoPoint a, GeoPoint b) => new(a.Latitude + b.Latitude, a.Longitude + b.Longitude);
    public static GeoPoint operator -(GeoPoint a, GeoPoint b) => new(a.Latitude - b.Latitude, a.Longitude - b.Longitude);
}
