namespace RensaZa.Utils;

/// <summary>
/// The orientation a page asks for; the Android head turns it into the activity's requested
/// orientation.
/// </summary>
public enum ScreenOrientation
{
    Portrait,
    Landscape,
    All
}
