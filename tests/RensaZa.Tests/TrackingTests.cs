/*
 * Records drives by GPS on the tracking map of the simulated phone. Fixes are fed with "gps lat
 * lon" commands, and recording starts and stops through the map's buttons. The tests check the
 * foreground location service, its notification, the distance, the route name and the saved track.
 * Track is also round-tripped through its bytes. Short tracks, missing location permission and the
 * audio toggle are covered too. Recording tests reset TrackRecorder's current record in finally so
 * that a failure leaves no recording running.
 */
using RensaZa.Pages;
using RensaZa.Utils.Service;
using RensaZa.Utils.Tracking;
using XamarinForms.LocationService.Droid.Services;

namespace RensaZa.Tests;

/// <summary>Recording a drive by GPS on TrackingPage (behind the licence: the driving log is opened directly).</summary>
public class TrackingTests(PhoneFixture fixture) : PhoneTest(fixture)
{
    /// <summary>
    /// Five fixes form one recorded track; their bounds decide the centre of the saved drive's
    /// overview.
    /// </summary>
    private static readonly string[] Route =
        ["gps 47.0710 15.4390", "gps 47.0720 15.4400", "gps 47.0760 15.4380", "gps 47.1000 15.4000", "gps 47.1333 15.3500"];

    /// <summary>
    /// Opens the driving log directly after signing in, taps the plus button and waits for the
    /// map's Start button.
    /// </summary>
    private void NewDriveMap()
    {
        SignIn();
        Open(() => new DrivingRecordsPage());
        Tap("fab_plus.png");
        Shows("[ Start ]");
    }

    /// <summary>
    /// Setting CurrentRecord to null on the UI thread ends any recording still running.
    /// </summary>
    private void StopRecorder() => Phone.Ui.Invoke(() => TrackRecorder.Inst.CurrentRecord = null);

    [Fact]
    public void A_track_keeps_its_points_length_and_bounds_through_its_bytes()
    {
        var track = new Track();
        track.Add(new GeoPoint(47.0, 15.0));
        track.Add(new GeoPoint(47.1, 15.0));
        track.Add(new GeoPoint(47.1, 15.2));

        // 0.1° of latitude is about 11.1 km; 0.2° of longitude at 47.1° is about 0.2 × 111.3 × cos
        // 47.1° ≈ 15.2 km, so the total lies between 26.2 and 26.5.
        Assert.InRange(track.Distance, 11.1 + 15.1, 11.2 + 15.3);
        // The bounds hold the minimum latitude and longitude first, then the maximum.
        Assert.Equal((47.0, 15.0, 47.1, 15.2), (track.TrackBounds!.Latitude1, track.TrackBounds.Longitude1, track.TrackBounds.Latitude2, track.TrackBounds.Longitude2));
        Assert.Equal(3, track.Polylines.Single().Geopath.Count);

        var copy = Track.FromBytes(track.ToBytes())!;
        Assert.Equal(track.Path, copy.Path);
        Assert.Equal(track.Distance, copy.Distance, 9);
        Assert.Null(Track.FromBytes(null));
    }

    [Fact]
    public void Recording_draws_the_track_in_the_foreground_service_and_stop_names_the_route_and_fills_the_distance()
    {
        NewDriveMap();
        try
        {
            // This fix is sent before Start, so it names the place but is not one of the recorded
            // points.
            Phone.Do("gps 47.0707 15.4383");
            Shows("Graz Hauptplatz");
            Tap("[ Start ]");
            Assert.Contains("Toast: Aufzeichnung gestartet", Phone.SystemLog);
            Assert.True(Android.Runtime.Phone.IsServiceRunning(typeof(AndroidLocationService)));
            Assert.True(TrackRecorder.Inst.IsRecording);
            foreach (var fix in Route) Phone.Do(fix);
            // Only the five route fixes after Start are counted.
            Shows("Strecke 5 Punkte");
            Assert.Contains("[Benachrichtigung] RensaZa: Ihre Fahrt wird aufgezeichnet", Phone.Screen());
            Assert.Contains("Aufzeichnung läuft", Phone.Screen());

            Tap("[ Stop ]");
            Phone.Do("answer Ja");
            // After the confirmed stop, both the recorder and the foreground service must be off,
            // and their notification gone.
            Assert.False(TrackRecorder.Inst.IsRecording);
            Assert.False(Android.Runtime.Phone.IsServiceRunning(typeof(AndroidLocationService)));
            Assert.DoesNotContain("Ihre Fahrt wird aufgezeichnet", Phone.Screen());
            Shows("9 km");

            Tap("[ Weiter ]");
            Shows("Graz Hauptplatz - Graz Schloßberg - Gratkorn");
            // The stop's distance is carried into the next page's input field.
            Assert.Contains("[Eingabe] 9", Phone.Screen());
        }
        finally
        {
            StopRecorder();
        }
    }

    [Fact]
    public void A_saved_recorded_drive_reopens_with_its_track_in_overview()
    {
        NewDriveMap();
        Phone.Do("gps 47.0707 15.4383");
        Tap("[ Start ]");
        foreach (var fix in Route) Phone.Do(fix);
        Tap("[ Stop ]");
        Phone.Do("answer Ja");
        Tap("[ Weiter ]");
        Shows("Graz Hauptplatz - Graz Schloßberg - Gratkorn");
        Type("Kennzeichen:", "G-TRACK1");
        // Taps are placed relative to a label, using the line number that Line returns for it.
        Phone.Do($"tap {Line("Straßenzustand:") + 2}");
        Phone.Do($"tap {Line("Witterung:") + 3}");
        Type("KM-Stand Beginn:", "40000");
        foreach (var field in new[] { "Unterschrift Begleiter:", "Unterschrift Bewerber:" })
        {
            Phone.Do($"tap {Line(field) + 1}");
            // The sign command draws on the signature field; Übernehmen accepts it and returns to
            // the map page.
            Phone.Do($"sign {Line("[Unterschriftfeld]")}");
            Tap("Übernehmen");
            Shows("TrackingPage");
        }
        Tap("Speichern");
        Shows("DrivingRecordsPage");

        Tap("Graz Hauptplatz - Graz Schloßberg - Gratkorn");
        Shows("Strecke 5 Punkte");
        // The overview is centred on the midpoint of the track's bounds: (47.0710 + 47.1333) / 2 =
        // 47.10215 and (15.4400 + 15.3500) / 2 = 15.395.
        Shows("Ausschnitt 47.10215,15.395");
    }

    [Fact]
    public void Stopping_after_fewer_than_four_fixes_offers_to_discard_the_track_and_leaving_switches_the_gps_off()
    {
        NewDriveMap();
        try
        {
            Tap("[ Start ]");
            Phone.Do(Route[0]);
            Phone.Do(Route[1]);
            // With two fixes the stop asks whether the short track should be discarded.
            Assert.Contains("Der Track ist zu kurz", Tap("[ Stop ]"));
            Phone.Do("answer Fortsetzen");
            Assert.True(TrackRecorder.Inst.IsRecording);

            Tap("[ Stop ]");
            Phone.Do("answer Verwerfen");
            Assert.False(TrackRecorder.Inst.IsRecording);
            Shows("[ Start ]");

            // Back asks to discard changes only in some states, so it is answered only when that
            // prompt appears.
            if (Phone.Do("back").Contains("Änderungen verwerfen?")) Phone.Do("answer Verwerfen");
            Shows("DrivingRecordsPage");
            // Leaving the map must stop the geolocator from listening.
            Assert.False(GeolocatorPlugin.CrossGeolocator.Current.IsListening, "the GPS stayed on after leaving the map");
        }
        finally
        {
            StopRecorder();
        }
    }

    [Fact]
    public void Without_location_permission_the_drive_is_entered_by_hand()
    {
        SignIn();
        // Permission is denied for this test and granted again in finally.
        Phone.Do("perm LocationAlways denied");
        try
        {
            Open(() => new DrivingRecordsPage());
            Tap("fab_plus.png");
            Shows("Standort Zugriff empfohlen");
            Phone.Do("answer Ohne Tracking");
            Shows("Fahrstrecke:");
        }
        finally
        {
            Phone.Do("perm LocationAlways granted");
        }
    }

    [Fact]
    public void A_long_press_on_the_hidden_space_switches_the_audio_information()
    {
        NewDriveMap();
        var enabled = LocationService.Inst.IsAudioInfoEnabled;
        Long("[Space]");
        Assert.NotEqual(enabled, LocationService.Inst.IsAudioInfoEnabled);
        // The expected log line depends on the state before the toggle: previously on gives "aus",
        // previously off gives "ein".
        Assert.True(Phone.WaitUntil(() => Phone.SystemLog.Contains(enabled ? "Sprachausgabe: Audioinformation aus" : "Sprachausgabe: Audioinformation ein")));
        Assert.DoesNotContain("[Space]", Phone.Screen());
    }
}
