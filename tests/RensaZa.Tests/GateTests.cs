/*
 * Opens a training-ground gate over the phone's simulated Bluetooth, either from the info screen's
 * ground choice or from a scanned code. Openings counts how often the seeded gate has opened. It
 * is read before and after each attempt, so a refused or failed attempt must leave the count
 * unchanged. TrainingGround waits until both grounds are synced. It then builds a customisation
 * from them, assigns it on the UI thread once sync is idle, and answers the choice with the
 * ground's name.
 */
using RensaZa.Database.DataService;
using RensaZa.Model;
using RensaZa.Utils.Api;

namespace RensaZa.Tests;

/// <summary>Training-ground gates over Bluetooth; the phone has the seeded gate in range.</summary>
public class GateTests(PhoneFixture fixture) : PhoneTest(fixture)
{
    private int Openings => Phone.Gates.Single(g => g.Name == "RZ-GATE-0011").Openings;

    /// <summary>The school's training grounds, as the licence would show them (behind the licence).</summary>
    private void TrainingGround(string ground)
    {
        Assert.True(Phone.WaitUntil(() => CustomisationDataService.GetTrainingGroundsDataRows()?.Count() == 2), "training grounds not synced");
        var school = new Customisation(new LicenceDetails(), CustomisationDataService.GetCustomisationDataRow(), CustomisationDataService.GetTrainingGroundsDataRows());
        // A running sync would put the default customisation back, so the assignment waits until
        // sync is idle.
        Assert.True(Phone.WaitUntil(() => !RensaZa.Database.SyncClass.Inst.IsSyncing));
        Phone.Ui.Invoke(() => AuthenticationManager.Inst.CurrentCustomisation = school);
        if (!Phone.Screen().Contains("btn_training_grounds.png")) Tap("btn_info.png");
        Tap("btn_training_grounds.png");
        Phone.Do($"answer {ground}");
    }

    [Fact]
    public void A_training_ground_with_a_gate_opens_it_with_the_code_from_the_server()
    {
        SignIn();
        var before = Openings;
        TrainingGround("Übungsplatz Nord");
        Assert.Contains("[Schranke öffnen]", Phone.Screen());
        Phone.Do("answer Schranke öffnen");
        Assert.True(Phone.WaitUntil(() => Phone.SystemLog.Contains("Toast: Verbindung zur Schranke wurde erfolgreich aufgebaut. Schranke wird geöffnet")),
            string.Join("\n", Phone.SystemLog.TakeLast(5)));
        Assert.Equal(before + 1, Openings);
    }

    [Fact]
    public void A_ticket_without_access_gets_the_servers_refusal()
    {
        // This ticket has no access, so the server refuses the opening and the count stays the
        // same. The test then signs back in to the fixture ticket.
        SignIn("NO00-GA42", "Herbst2026");
        var before = Openings;
        TrainingGround("Übungsplatz Nord");
        Phone.Do("answer Schranke öffnen");
        Shows("Öffnung abgelehnt");
        Assert.Contains("Ihr Ticket hat keinen Zutritt zu diesem Übungsplatz", Phone.Screen());
        Phone.Do("answer Ok");
        Assert.Equal(before, Openings);
        SignIn();
    }

    [Fact]
    public void With_Bluetooth_off_the_app_asks_to_switch_it_on()
    {
        SignIn();
        Phone.Do("bluetooth off");
        try
        {
            TrainingGround("Übungsplatz Nord");
            Phone.Do("answer Schranke öffnen");
            Shows("Bitte Bluetooth aktivieren und die Berechtigung dafür erlauben.");
            Phone.Do("answer OK");
        }
        finally
        {
            // finally turns Bluetooth back on even when an assertion fails, so later tests on the
            // shared phone find it on.
            Phone.Do("bluetooth on");
        }
    }

    [Fact]
    public void A_scanned_gate_code_opens_the_gate_with_its_key_and_not_with_another()
    {
        SignIn();
        var before = Openings;
        Tap("btn_scan.png");
        // The scanned text names the gate and carries a key. With this key the gate opens once.
        Phone.Do("scan Android GUID RZ-GATE-0011 iOS GUID 0 Key 4711");
        Assert.True(Phone.WaitUntil(() => Openings == before + 1));

        // A different key gets the unreachable toast, and the count stays one above the start.
        Phone.Do("scan Android GUID RZ-GATE-0011 iOS GUID 0 Key 0000");
        Assert.True(Phone.WaitUntil(() => Phone.SystemLog.Contains("Toast: Schranke nicht erreichbar, veringern sie den Abstand zum Schranken und versuchen sie es erneut")));
        Assert.Equal(before + 1, Openings);
    }
}
