namespace RensaZa.Utils.Behaviour;

/// <summary>
/// How MapViewBehaviour moves the map: not at all, following the current position, or showing the
/// whole track.
/// </summary>
public enum ViewMode
{
    None,
    Follow,
    Overview
}
