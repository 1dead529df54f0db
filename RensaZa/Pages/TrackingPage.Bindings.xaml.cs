/*
 * Declares TrackingPage's bindable properties and static helper delegates. Their shapes match what
 * CommandConverter runs: a single value, or an object array from a multi-binding. The array
 * helpers read positions by index, so the order of a binding's values must match their comments.
 */
using RensaZa.Model;
using RensaZa.Utils.Behaviour;
using RensaZa.Utils.Tracking;

namespace RensaZa.Pages;

public partial class TrackingPage
{
    public static readonly BindableProperty HasLocationPermissionProperty =
        BindableProperty.Create(nameof(HasLocationPermission), typeof(bool), typeof(TrackingPage), false);

    /// <summary>
    /// This has no default value, so it starts as null.
    /// </summary>
    public static readonly BindableProperty DistanceValueProperty =
        BindableProperty.Create(nameof(DistanceValue), typeof(int?), typeof(TrackingPage));

    /// <summary>
    /// MAUI calls this only when the value really changes; it passes the new value to
    /// OnIsMapPageChanged.
    /// </summary>
    public static readonly BindableProperty IsMapPageProperty =
        BindableProperty.Create(nameof(IsMapPage), typeof(bool), typeof(TrackingPage), false,
            propertyChanged: (b, _, n) => ((TrackingPage)b).OnIsMapPageChanged((bool)n));

    public static readonly BindableProperty CurrentRecordProperty =
        BindableProperty.Create(nameof(CurrentRecord), typeof(DrivingRecord), typeof(TrackingPage));

    public static readonly BindableProperty RecentLicencePlatesProperty =
        BindableProperty.Create(nameof(RecentLicencePlates), typeof(string[]), typeof(TrackingPage));

    /// <summary>
    /// A null or empty array gives false.
    /// </summary>
    public static readonly Func<string[]?, bool> HasRecentLicencePlates = plates => plates is { Length: > 0 };

    /// <summary>
    /// Each load copies the bytes into a new stream, so the image can be reopened and the source
    /// stream's position is left alone.
    /// </summary>
    public static readonly Func<MemoryStream?, ImageSource?> GetSignatureImage = s =>
        s is null ? null : ImageSource.FromStream(() => new MemoryStream(s.ToArray()));

    /// <summary>[IsMapOverview, IsRecording, IsNewRecord]: a finished track is shown whole, a drive
    /// being recorded or about to be follows the position.</summary>
    public static readonly Func<object[], ViewMode> GetViewMode = o =>
        o[0] is true ? ViewMode.Overview : o[1] is true || o[2] is true ? ViewMode.Follow : ViewMode.None;

    /// <summary>[IsMapPage, IsNewRecord, IsRecording, Track], as FirstActionClicked decides.</summary>
    public static readonly Func<object[], string> GetFirstActionText = o =>
        o[0] is not true || o[1] is not true || o[2] is true ? "Zurück" : o[3] is Track ? "Verwerfen" : "Ohne Tracking";

    /// <summary>[IsMapPage, IsRecording, Track], as SecondActionClicked decides.</summary>
    public static readonly Func<object[], string> GetSecondActionText = o =>
        o[0] is not true ? "Speichern" : o[1] is true ? "Stop" : o[2] is Track ? "Weiter" : "Start";
}
