/*
 * A map polyline prefilled with 24 × 60 × 60 = 86,400 identical points.
 */
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Devices.Sensors;

namespace RensaZa.Utils.Tracking;

public class NORSAVANPolyline : Polyline
{
    public NORSAVANPolyline()
    {
        for (var i = 0; i < 24 * 60 * 60; i++)
        {
            Geopath.Add(new Location(0.25, 0.25));
        }
    }
}
