/*
 * A mutable latitude/longitude box that grows to take in points.
 */
namespace RensaZa.Utils.Tracking;

public class GeoRect
{
    public double Latitude1;
    public double Latitude2;

    public double Longitude1;
    public double Longitude2;

    public GeoRect(double latitude1, double longitude1, double latitude2, double longitude2)
    {
        Latitude1 = latitude1;
        Longitude1 = longitude1;
        Latitude2 = latitude2;
        Longitude2 = longitude2;
    }

    /// <summary>
    /// Grows the box and never shrinks it, treating the 1 fields as minimums and the 2 fields as
    /// maximums: the box (0, 0)–(1, 1) expanded to (2, −1) becomes (0, −1)–(2, 1).
    /// </summary>
    public void ExpandTo(GeoPoint point)
    {
        if (point.Latitude < Latitude1) Latitude1 = point.Latitude;
        if (point.Longitude < Longitude1) Longitude1 = point.Longitude;
        if (point.Latitude > Latitude2) Latitude2 = point.Latitude;
        if (point.Longitude > Longitude2) Longitude2 = point.Longitude;
    }
}
