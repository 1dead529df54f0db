using CommunityToolkit.Mvvm.Messaging;
using RensaZa.Model;
using RensaZa.Utils.Service;

namespace RensaZa.Utils.Tracking;

/// <summary>
/// Records the location fixes into the track of CurrentRecord while it is set. Setting it starts
/// the platform's location service, clearing it stops the service.
/// </summary>
public class TrackRecorder : BindableObject
{
    private DrivingRecord? _currentRecord;

    public static TrackRecorder Inst { get; } = new();

    public DrivingRecord? CurrentRecord
    {
        get => _currentRecord;
        set
        {
            var wasRecording = IsRecording;
            _currentRecord = value;
            if (IsRecording && !wasRecording)
            {
                LocationService.Inst.OnGoodLocationUpdate += OnLocation;
                WeakReferenceMessenger.Default.Send(this, App.StartLocationServiceMessage);
            }
            else if (!IsRecording && wasRecording)
            {
                LocationService.Inst.OnGoodLocationUpdate -= OnLocation;
                WeakReferenceMessenger.Default.Send(this, App.StopLocationServiceMessage);
            }

            OnPropertyChanged();
            OnPropertyChanged(nameof(IsRecording));
        }
    }

    public bool IsRecording => _currentRecord != null;

    private void OnLocation(object? sender, Location location)
    {
        // The track is drawn on the map, so it grows on the UI thread.
        Application.Current?.Dispatcher.Dispatch(() => _currentRecord?.Track?.Add(location.ToGeoPoint()));
    }
}
