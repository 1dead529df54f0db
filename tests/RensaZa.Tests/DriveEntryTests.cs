/*
 * Enters drives through the tracking page reached from the driving log. The tests check validation
 * messages, the kilometre calculation, editing, the local row, the upload to the backend and the
 * 1000 km notification. NewManualDrive opens the log, picks the entry without tracking and waits
 * for the form. Sign fills one signature field through the signature pad and returns to the form.
 * Saved data is read from the phone's SQLite file through Local and from the backend store through
 * Server.
 */
using RensaZa.Database.DataService;
using RensaZa.Pages;
using RensaZa.Utils.Api;

namespace RensaZa.Tests;

/// <summary>Entering a drive on TrackingPage, from the driving log (behind the licence: opened directly).</summary>
public class DriveEntryTests(PhoneFixture fixture) : PhoneTest(fixture)
{
    private void NewManualDrive()
    {
        Open(() => new DrivingRecordsPage());
        Tap("fab_plus.png");
        Shows("Ohne Tracking");
        Tap("Ohne Tracking");
        Shows("Fahrstrecke:");
    }

    private void Sign(string field)
    {
        // The signature pad opens from the line below the field's label. After accepting, the test
        // waits for TrackingPage, so the next field is tapped on the form again.
        Phone.Do($"tap {Line(field) + 1}");
        Shows("[Unterschriftfeld]");
        Phone.Do($"sign {Line("[Unterschriftfeld]")}");
        Tap("Übernehmen");
        Shows("TrackingPage");
    }

    [Fact]
    public void New_drive_with_all_fields_and_signatures_is_saved_listed_and_uploaded()
    {
        SignIn();
        NewManualDrive();
        Type("Fahrstrecke:", "Andritz - Mariatrost");
        Type("Kennzeichen:", "G-4711A");
        // Options follow their label line: +1 picks the first road condition and +2 the second
        // weather, which the stored IDs 1 and 2 below confirm.
        Phone.Do($"tap {Line("Straßenzustand:") + 1}");
        Phone.Do($"tap {Line("Witterung:") + 2}");
        Type("KM-Stand Beginn:", "12000");
        Type("Distanz (km):", "35");
        // The end kilometre is derived from start plus distance: 12000 + 35 = 12035.
        Assert.Contains("12035", Phone.Screen());
        Sign("Unterschrift Begleiter:");
        Sign("Unterschrift Bewerber:");

        Tap("Speichern");
        Shows("DrivingRecordsPage");
        Shows("Andritz - Mariatrost");
        var saved = Local.Rows("select * from ctFahrtenprotokoll where Fahrstrecke = 'Andritz - Mariatrost'").Single();
        Assert.Equal(12000L, saved["KmVon"]);
        Assert.Equal(12035L, saved["KmBis"]);
        Assert.Equal(1L, saved["Strassenzustand_ID"]);
        Assert.Equal(2L, saved["Witterung_ID"]);
        // Latin1 maps each byte to one character, so the PNG signature at the start of the stored
        // bytes can be compared as a string.
        Assert.StartsWith("\x89PNG", System.Text.Encoding.Latin1.GetString((byte[])saved["UnterschriftBegleiter"]!));
        // The upload runs in the background, so the backend row is polled until it appears.
        Assert.True(Phone.WaitUntil(() => Server("select 1 from Fahrt where Fahrstrecke = 'Andritz - Mariatrost' and KmBis = 12035").Count == 1), "not uploaded");
    }

    [Fact]
    public void Missing_or_unknown_route_shows_the_fields_message_and_does_not_save()
    {
        SignIn();
        NewManualDrive();
        // Saving an empty form reports every missing field at once on the returned screen.
        var screen = Tap("Speichern");
        Assert.Contains("Bitte Fahrstrecke angeben", screen);
        Assert.Contains("Bitte den Straßenzustand angeben", screen);
        Assert.Contains("Bitte unterschreiben", screen);

        Type("Fahrstrecke:", "Unbekannt");
        // The route 'Unbekannt' is refused as well, the form stays open and no row is stored.
        Assert.Contains("Bitte 'Unbekannt' ersetzen", Tap("Speichern"));
        Assert.Contains("TrackingPage", Phone.Screen());
        Assert.Empty(Local.Rows("select 1 from ctFahrtenprotokoll where Fahrstrecke = 'Unbekannt'"));
    }

    [Fact]
    public void The_kilometre_field_not_entered_last_is_calculated_from_the_other_two()
    {
        SignIn();
        NewManualDrive();
        Type("KM-Stand Beginn:", "12000");
        Type("Distanz (km):", "35");
        Assert.Contains("[Eingabe] 12035", Phone.Screen());

        // The start was entered longest ago, so it follows the changed end.
        Type("KM-Stand Ende:", "12100");
        // The start was entered first, so it is the field recalculated: 12100 - 35 = 12065. The
        // distance keeps its value of 35.
        Assert.Contains("[Eingabe] 12065", Phone.Screen());
        Assert.Contains("[Eingabe] 35", Phone.Screen());
    }

    [Fact]
    public void Editing_keeps_the_id_and_leaving_with_changes_asks_before_discarding()
    {
        SignIn();
        var drive = new RensaZa.Model.DrivingRecord
        {
            TrackName = "Vorher", LicencePlate = "G-1B", Date = DateTime.Today.AddHours(-1), RoadCondition = RensaZa.Model.RoadCondition.Dry,
            Weather = RensaZa.Model.Weather.Sunny, SignatureCompanion = new MemoryStream([1]), SignatureCandidate = new MemoryStream([2]),
            Distance = new RensaZa.Model.Distance(1, 2)
        };
        // The drive is stored directly through the data service, so the edit starts from an
        // existing row and its Id.
        DrivingRecordsDataService.SaveFahrt(drive);
        Open(() => new DrivingRecordsPage());
        Shows("Vorher");
        Tap("Vorher");
        Shows("Fahrstrecke:");

        Type("Fahrstrecke:", "Nachher");
        // Going back with an unsaved change asks first. Cancelling keeps the form, and saving then
        // updates the same row, found by the original Id.
        Assert.Contains("Änderungen verwerfen?", Phone.Do("back"));
        Phone.Do("answer Abbrechen");
        Tap("Speichern");
        Shows("DrivingRecordsPage");
        Assert.Equal("Nachher", Local.Rows($"select Fahrstrecke from ctFahrtenprotokoll where _id = {drive.Id}").Single()["Fahrstrecke"]);
    }

    [Fact]
    public void A_save_that_crosses_1000_km_in_the_current_stage_shows_the_notification()
    {
        SignIn("NO00-GA42", "Herbst2026");
        var start = 20000;
        // Saved drives join the stage the server gives them, so the total is read once they are back.
        for (var total = Settled(); total < 980; total = Settled())
        {
            // Drives are at most 400 km and stop at exactly 980 km. Starting from 0, the drives
            // are 400, 400 and then 180.
            var distance = Math.Min(400, 980 - total);
            DrivingRecordsDataService.SaveFahrt(new RensaZa.Model.DrivingRecord
            {
                TrackName = "Übung", LicencePlate = "G-2C", Date = DateTime.Today.AddDays(-1), RoadCondition = RensaZa.Model.RoadCondition.Dry,
                Weather = RensaZa.Model.Weather.Sunny, SignatureCompanion = new MemoryStream([1]), SignatureCandidate = new MemoryStream([2]),
                Distance = new RensaZa.Model.Distance(start, start + distance)
            });
            // Each drive starts where the previous one ended, so the odometer ranges stay
            // continuous.
            start += distance;
        }

        NewManualDrive();
        Type("Fahrstrecke:", "Über tausend");
        Phone.Do($"tap {Line("Straßenzustand:") + 1}");
        Phone.Do($"tap {Line("Witterung:") + 1}");
        Type("KM-Stand Beginn:", "30000");
        Type("Distanz (km):", "40");
        Sign("Unterschrift Begleiter:");
        Sign("Unterschrift Bewerber:");
        // The stage stands at 980 km before saving, so the new 40 km drive takes it to 1020, past
        // 1000.
        Assert.Equal(980, DrivingRecordsDataService.GetTotalDistance());
        Tap("Speichern");

        Shows("[Benachrichtigung] Gratulation Sie haben 1.000 km erreicht");
        SignIn();
    }

    /// <summary>
    /// Waits until no sync runs and every local drive has its TausenderGruppe from the server, and
    /// fails the test otherwise. Only then is the total read.
    /// </summary>
    private int Settled()
    {
        Assert.True(Phone.WaitUntil(() => !RensaZa.Database.SyncClass.Inst.IsSyncing
            && Local.Rows("select 1 from ctFahrtenprotokoll where TausenderGruppe is null").Count == 0), "drives not synced");
        return DrivingRecordsDataService.GetTotalDistance();
    }
}
