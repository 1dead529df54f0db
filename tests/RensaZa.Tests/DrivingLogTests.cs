/*
 * Tests the driving log page: the list with the current total and the three stage rows, a stage
 * numbered 0, deleting by long press and queueing every drive for upload again. One test also
 * checks the local table helpers on an in-memory database. Drive builds a record with a fixed
 * plate, road, weather and one-byte signatures. Saved stores the record and waits until its row
 * has a checksum, which the tests treat as the server's copy being back. Rows are read and changed
 * directly in the phone's SQLite file through Local.
 */
using RensaZa.Database;
using RensaZa.Database.DataService;
using RensaZa.Model;
using RensaZa.Pages;

namespace RensaZa.Tests;

/// <summary>The driving log (behind the school's licence: opened directly).</summary>
public class DrivingLogTests(PhoneFixture fixture) : PhoneTest(fixture)
{
    /// <summary>
    /// The date defaults to two hours ago, so the drive always lies in the past.
    /// </summary>
    private DrivingRecord Drive(string route, int from, int to, DateTime? date = null) => new()
    {
        TrackName = route, LicencePlate = "G-777XY", Date = date ?? DateTime.Today.AddHours(-2), RoadCondition = RoadCondition.Wet,
        Weather = Weather.Cloudy, SignatureCompanion = new MemoryStream([1]), SignatureCandidate = new MemoryStream([2]), Distance = new Distance(from, to)
    };

    private void Saved(DrivingRecord drive)
    {
        DrivingRecordsDataService.SaveFahrt(drive);
        Assert.True(Phone.WaitUntil(() => Local.Rows($"select 1 from ctFahrtenprotokoll where _id = {drive.Id} and Checksum is not null").Count == 1),
            "drive not back from the server");
    }

    [Fact]
    public void Log_lists_drives_with_the_current_total_and_the_three_stages()
    {
        SignIn();
        var before = DrivingRecordsDataService.GetTotalDistance();
        // The two drives cover 42 and 38 km, which adds 80 to the total read before them.
        Saved(Drive("Lend - Puntigam", 5000, 5042));
        Saved(Drive("Puntigam - Lend", 5042, 5080));

        var setOffUi = false;
        Open(() =>
        {
            var page = new DrivingRecordsPage();
            // The handler records whether Records ever changed off the UI thread. Because of |=,
            // one such change keeps the flag true.
            page.PropertyChanged += (_, e) => setOffUi |= e.PropertyName == nameof(page.Records) && !Phone.Ui.IsCurrent;
            return page;
        });
        Shows("Lend - Puntigam");
        Assert.False(setOffUi, "the list was set off the UI thread");
        var screen = Phone.Screen();
        Assert.Contains("Puntigam - Lend", screen);
        Assert.Contains($"G-777XY", screen);
        // The expected total is formatted with de-AT grouping, the same way the page prints it.
        Assert.Matches(@"Aktuell:\s+\d+\s+" + (before + 80).ToString("#,0", new System.Globalization.CultureInfo("de-AT")), screen);
        Assert.Contains("Teil 1", screen);
        Assert.Contains("Teil 2  0  km  0  Fahrten", screen);
        Assert.Contains("Teil 3", screen);
        Assert.Matches(@"Gesamt  [\d.]+  km  \d+  Fahrten", screen);
    }

    [Fact]
    public void A_stage_numbered_0_hides_the_statistic_and_the_list_still_shows()
    {
        SignIn();
        var drive = Drive("Stufe null", 700, 710);
        Saved(drive);
        // The original stage is kept, so the finally block can restore it; a null stage is written
        // back as SQL null.
        var stage = Local.Rows($"select TausenderGruppe from ctFahrtenprotokoll where _id = {drive.Id}").Single()["TausenderGruppe"];
        Local.Rows($"update ctFahrtenprotokoll set TausenderGruppe = 0 where _id = {drive.Id}");
        try
        {
            Open(() => new DrivingRecordsPage());
            Shows("Stufe null");
            Assert.DoesNotContain("Teil 1", Phone.Screen());
            // The next page starts from the stages the first one cached.
            Assert.True(Phone.WaitUntil(() => DrivingRecordsDataService.ThousandGroupsCache?.Any(group => group.Id == 0) == true));
            Open(() => new DrivingRecordsPage());
            Shows("Stufe null");
        }
        finally
        {
            Local.Rows($"update ctFahrtenprotokoll set TausenderGruppe = {stage ?? "null"} where _id = {drive.Id}");
        }
    }

    [Fact]
    public void Local_tables_read_with_parameters_convert_to_plain_rows_and_find_rows_by_id()
    {
        using var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=:memory:");
        db.Open();
        using var command = db.CreateCommand();
        command.CommandText = "select ? + ?";
        // The positional ? parameters are bound in order, so 1 + 2 reads back as 3.
        using (var reader = command.ExecuteReaderWithParams(1, 2))
        {
            Assert.True(reader.Read());
            Assert.Equal(3L, reader.GetInt64(0));
        }

        // The table is filled as UebungsplatzDataRow and used through the base row type. The Bez
        // column surfaces as AnzeigeSpalte.
        NorsavanDataTable<NorsavanDataRow> grounds = NorsavanDataTable<UebungsplatzDataRow>.FromQuery("select 11 as _id, 'Nord' as Bez", command);
        var added = grounds.AddRow();
        Assert.Equal("Nord", grounds.GetRow(11)!.AnzeigeSpalte);
        // GetRow returns null for an id that is not in the table.
        Assert.Null(grounds.GetRow(12));
        Assert.Contains(added, grounds);
    }

    [Fact]
    public void Long_press_on_a_drive_deletes_it_after_confirming_and_the_server_keeps_it_inactive()
    {
        SignIn();
        var drive = Drive("Wird gelöscht", 100, 120);
        Saved(drive);
        Open(() => new DrivingRecordsPage());
        Shows("Wird gelöscht");

        // The first long press is cancelled and the drive stays on the list; the second is
        // confirmed.
        Assert.Contains("Fahrt löschen?", Long("Wird gelöscht"));
        Assert.Contains("Wird gelöscht", Phone.Do("answer Abbrechen"));
        Long("Wird gelöscht");
        Phone.Do("answer Löschen");

        // A sync that was running, and the refresh it queues, may show the drive again until the deletion is synced.
        Assert.True(Phone.WaitUntil(() => !Phone.Screen().Contains("Wird gelöscht")), $"the drive stayed on the list:\n{Phone.Screen()}");
        // The drive Id is bound as @p0, and the test waits until the server sets InaktivAb.
        Assert.True(Phone.WaitUntil(() => Server("select InaktivAb from Fahrt where _ID = @p0", drive.Id).SingleOrDefault()?["InaktivAb"] != null),
            "the server did not mark the drive inactive");
        // The local row counts as gone once no row with that id and a null InaktivAb remains.
        Assert.True(Phone.WaitUntil(() => Local.Rows($"select * from ctFahrtenprotokoll where _id = {drive.Id} and InaktivAb is null").Count == 0),
            "the local row stayed active");
    }

    [Fact]
    public void Header_long_press_queues_every_drive_for_upload_again()
    {
        SignIn();
        Saved(Drive("Nochmals hochladen", 300, 310));
        Open(() => new DrivingRecordsPage());
        Assert.Contains(Local.Rows("select _id from cutFahrtenprotokoll"), r => (long)r["_id"]! < 0);

        // With the network off, the confirmed request turns every queued id positive and a toast
        // says sync waits for a connection. Turning the network back on must empty the positive
        // ids, which shows the drives were uploaded again.
        Phone.Do("network off");
        Assert.Contains("Wollen Sie jetzt alle Fahrten mit dem Server synchronisieren?", Long("Fahrtenprotokoll"));
        Phone.Do("answer Ja");
        Assert.All(Local.Rows("select _id from cutFahrtenprotokoll"), r => Assert.True((long)r["_id"]! > 0));
        Assert.Contains("Toast: Keine Verbindung zum Internet vorhanden. Es wird synchronisiert, sobald eine Verbindung besteht.", Phone.SystemLog);

        Phone.Do("network on");
        Assert.True(Phone.WaitUntil(() => Local.Rows("select _id from cutFahrtenprotokoll where _id > 0").Count == 0), "not uploaded again");
    }
}
