/*
 * Exercises sync between the local database and the server through the relay. A saved drive is
 * uploaded and comes back with a group and checksum, and the school's personalisation and practice
 * grounds arrive with it. Server inserts and deletes appear locally after a manual sync. A wrong
 * password surfaces the relay's message. With the relay process suspended, a drive stays queued
 * until a later sync. Local.Rows reads the phone's tables and Server reads the server's.
 */
using System.Diagnostics;
using RensaZa.Database;
using RensaZa.Database.DataService;
using RensaZa.Model;
using RensaZa.Pages;

namespace RensaZa.Tests;

/// <summary>Sync with the school's server through the relay (stubs/Backend).</summary>
public class SyncTests(PhoneFixture fixture) : PhoneTest(fixture)
{
    /// <summary>
    /// Builds a complete drive three hours before midnight today, with readings 700 to 725 and
    /// one-byte signature streams for both signers.
    /// </summary>
    private static DrivingRecord Drive(string route) => new()
    {
        TrackName = route, LicencePlate = "G-SYNC1", Date = DateTime.Today.AddHours(-3), RoadCondition = RoadCondition.Snowy,
        Weather = Weather.Rainy, SignatureCompanion = new MemoryStream([1]), SignatureCandidate = new MemoryStream([2]), Distance = new Distance(700, 725)
    };

    /// <summary>
    /// SyncNow opens the info page only if it is not already shown, then waits until IsSyncing is
    /// false.
    /// </summary>
    private void SyncNow()
    {
        if (!Phone.Screen().Contains("InfoPage")) Long("btn_info.png");
        Tap("Jetzt Synchronisieren");
        Assert.True(Phone.WaitUntil(() => !SyncClass.Inst.IsSyncing), "sync did not end");
    }

    [Fact]
    public void Saved_drive_goes_to_the_server_and_comes_back_with_stage_and_checksum_with_the_schools_tables()
    {
        SignIn();
        var drive = Drive("Hin und zurück");
        DrivingRecordsDataService.SaveFahrt(drive);

        // The upload runs in the background; the drive counts as stored on the server once its
        // local row has a checksum.
        Assert.True(Phone.WaitUntil(() => Local.Rows($"select 1 from ctFahrtenprotokoll where _id = {drive.Id} and Checksum is not null").Count == 1), "no server copy");
        var server = Server("select * from Fahrt where _ID = @p0", drive.Id).Single();
        Assert.Equal(1001L, server["Kunde_ID"]);
        Assert.Equal(1L, server["TausenderGruppe"]);
        Assert.Equal(725L, server["KmBis"]);
        var local = Local.Rows($"select TausenderGruppe, hex(Checksum) as Checksum from ctFahrtenprotokoll where _id = {drive.Id}").Single();
        Assert.Equal(1L, local["TausenderGruppe"]);
        // The checksum is 12 bytes, so 24 hex characters; the first 16 are the drive id as a
        // 16-digit uppercase hex number.
        Assert.StartsWith(drive.Id.ToString("X16"), (string)local["Checksum"]!);
        Assert.Equal(24, ((string)local["Checksum"]!).Length);
        // The local copy also leaves a row in cutFahrtenprotokoll under the negated drive id.
        Assert.Contains(Local.Rows("select _id from cutFahrtenprotokoll"), r => (long)r["_id"]! == -drive.Id);

        Assert.Equal("Fahrschule Muster", Local.Rows("select Ueberschrift from ctRensaZaPersonalisierung").Single()["Ueberschrift"]);
        var grounds = Local.Rows("select _id, Bez, ZutrittVorhanden from ctUebungsplatz order by _id");
        Assert.Equal(["Übungsplatz Nord", "Übungsplatz Süd"], grounds.Select(g => g["Bez"]));
        // Grounds are ordered by _id, and the access flags arrive as 1 and 0.
        Assert.Equal([1L, 0L], grounds.Select(g => g["ZutrittVorhanden"]));
    }

    [Fact]
    public void Drives_added_on_the_server_appear_and_drives_removed_there_disappear()
    {
        SignIn();
        // Fixed id for the server-side drive; the insert reuses it as the Created value.
        const long added = 638000000000000001;
        Server("""
            insert into Fahrt (_ID, Kunde_ID, Datum, Tageszeit, KmVon, KmBis, Kennzeichen, Fahrstrecke, Strassenzustand_ID, Witterung_ID, Created, TausenderGruppe)
            values (@p0, 1001, '2026-11-30 00:00:00', '0001-01-01 10:00:00', 900, 950, 'G-SERV1', 'Vom Server', 1, 1, @p0, 1)
            """, added);
        SyncNow();
        Assert.Single(Local.Rows($"select 1 from ctFahrtenprotokoll where _id = {added} and Fahrstrecke = 'Vom Server'"));

        // After deleting the server row, the next manual sync must remove the local copy too.
        Server("delete from Fahrt where _ID = @p0", added);
        SyncNow();
        Assert.Empty(Local.Rows($"select 1 from ctFahrtenprotokoll where _id = {added}"));
    }

    [Fact]
    public void A_wrong_password_fails_the_verbose_sync_with_the_relays_message()
    {
        SignIn();
        Phone.Do($"link https://www.portal.example/login?username={PhoneFixture.Ticket}&password=Falsch");
        // Waits until the link has stored the wrong password, so that the sync uses it.
        Assert.True(Phone.WaitUntil(() => RensaZa.Utils.CtPreferences.Instance.Password == "Falsch"));
        SyncNow();
        Assert.True(Phone.WaitUntil(() => Phone.SystemLog.Any(l => l.Contains("Synchronisationsfehler") && l.Contains("Ticket ist nicht registriert"))),
            string.Join("\n", Phone.SystemLog));
        // Linking the referrer again restores the real password for later tests.
        Phone.Do($"link {PhoneFixture.Referrer}");
        Assert.True(Phone.WaitUntil(() => RensaZa.Utils.CtPreferences.Instance.Password == PhoneFixture.Password));
    }

    [Fact]
    public void With_the_relay_unreachable_a_verbose_sync_shows_the_error_and_keeps_the_drive_queued()
    {
        SignIn();
        // The relay's process id is read from backend.pid in RENSAZA_BACKEND_DIR, or in
        // /tmp/rensaza-backend when that is unset.
        var pid = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("RENSAZA_BACKEND_DIR") ?? "/tmp/rensaza-backend", "backend.pid")).Trim();
        Assert.True(Phone.WaitUntil(() => !SyncClass.Inst.IsSyncing));
        // The open connection is dropped first; SIGSTOP then suspends the relay without closing
        // its socket, so the next connection attempt gets no answer.
        RensaZa.Database.RemoteDbConn.Disconnect();
        Process.Start("kill", ["-STOP", pid])!.WaitForExit();
        try
        {
            var drive = Drive("Warteschlange");
            DrivingRecordsDataService.SaveFahrt(drive);
            // Waits up to 30 seconds for the sync error toast.
            Assert.True(Phone.WaitUntil(() => Phone.SystemLog.Any(l => l.StartsWith("Toast: Synchronisationsfehler")), 30000), string.Join("\n", Phone.SystemLog));
            // The drive must stay both in the queue table and in the local drives table.
            Assert.Single(Local.Rows($"select 1 from cutFahrtenprotokoll where _id = {drive.Id}"));
            Assert.Single(Local.Rows($"select 1 from ctFahrtenprotokoll where _id = {drive.Id}"));
        }
        finally
        {
            // The relay is resumed in finally so that later tests can reach it.
            Process.Start("kill", ["-CONT", pid])!.WaitForExit();
        }
        SyncNow();
        // After resuming, a sync must empty the queue of every positive id; the negated entries
        // are not checked.
        Assert.Empty(Local.Rows("select 1 from cutFahrtenprotokoll where _id > 0"));
    }
}
