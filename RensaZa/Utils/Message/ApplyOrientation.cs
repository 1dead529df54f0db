namespace RensaZa.Utils.Message;

/// <summary>
/// Message sent with App.ApplyOrientationMessage whenever App.CurrentOrientation is set.
/// </summary>
public class ApplyOrientation
{
    public ApplyOrientation(ScreenOrientation orientation)
    {
        Orientation = orientation;
    }

    public ScreenOrientation Orientation { get; }
}
