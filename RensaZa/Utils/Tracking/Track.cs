using System.Collections.ObjectModel;
using Microsoft.Maui.Controls.Maps;

namespace RensaZa.Utils.Tracking;

/// <summary>
/// A recorded route: its points, length in km, bounds and the polyline that draws it on the map.
/// </summary>
public class Track
{
    private static readonly Color TrackColor = Color.FromArgb("#0094ff");
    private readonly List<GeoPoint> _path = new();

    public IReadOnlyList<GeoPoint> Path => _path;

    /// <summary>Length of the route in kilometres.</summary>
    public double Distance { get; private set; }

    public ObservableCollection<Polyline> Polylines { get; } = new();

    public GeoRect? TrackBounds { get; private set; }

    public void Add(GeoPoint point)
    {
        if (_path.Count > 0)
            Distance += _path[^1].CalculateDistance(point);
        _path.Add(point);

        if (TrackBounds is null)
            TrackBounds = new GeoRect(point.Latitude, point.Longitude, point.Latitude, point.Longitude);
        else
            TrackBounds.ExpandTo(point);

        if (Polylines.Count == 0)
            Polylines.Add(new Polyline { StrokeColor = TrackColor, StrokeWidth = 6 });
        Polylines[^1].Geopath.Add(point.ToLocation());
    }

    /// <summary>The points as pairs of latitude and longitude, little-endian doubles.</summary>
    public byte[] ToBytes()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(_path.Count);
        foreach (var point in _path)
        {
            writer.Write(point.Latitude);
            writer.Write(point.Longitude);
        }
        writer.Flush();
        return stream.ToArray();
    }

    public static Track? FromBytes(byte[]? data)
    {
        if (data is null)
            return null;

        var track = new Track();
        using var reader = new BinaryReader(new MemoryStream(data));
        var count = reader.ReadInt32();
        for (var i = 0; i < count; i++)
            track.Add(new GeoPoint(reader.ReadDouble(), reader.ReadDouble()));
        return track;
    }
}
