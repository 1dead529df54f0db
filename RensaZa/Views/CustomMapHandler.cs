using Microsoft.Maui.Maps;
using Microsoft.Maui.Maps.Handlers;

namespace RensaZa.Views;

/// <summary>
/// Map handler that moves the platform map with or without animation; CustomMap calls
/// MoveToRegion through reflection.
/// </summary>
public class CustomMapHandler : MapHandler
{
    protected void MoveToRegion(MapSpan mapSpan, bool animated) => PlatformView.MoveToRegion(mapSpan, animated);
}
