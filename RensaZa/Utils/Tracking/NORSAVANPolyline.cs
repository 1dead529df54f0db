using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Devices.Sensors;

namespace RensaZa.Utils.Tracking;

public class NORSAVANPolyline : Polyline
{
    /// <summary>
    /// Adds one point per second of a day: 24*60*60 = 86,400 identical points.
    /// </summary>
    public NORSAVANPolyline()
    {
        var t = DateTime.Now;
        for (var i = 0; i < 24 * 60 * 60; i++)
        {
            var loc = new Location(0.25, 0.25);
            Geopath.Add(loc);
        }

        var z = (DateTime.Now - t).TotalMilliseconds;
    }
}
