/*
 * Covers the QR ID page's voting, the feedback popup, the info page's states and actions, and a
 * simulated crash. The first three tests drive the shared phone and check toasts in the system log
 * and the bodies stored by the backend. The crash test runs its own device process, because the
 * crash ends that process with exit code 1. It talks to that process through standard input and
 * output.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using RensaZa.Database;
using RensaZa.Pages;
using RensaZa.Utils;

namespace RensaZa.Tests;

public class QrIdFeedbackInfoTests(PhoneFixture fixture) : PhoneTest(fixture)
{
    [Fact]
    public void Voting_needs_an_answer_and_sends_the_selected_answers_to_the_vote_service()
    {
        SignIn();
        Open(() => new QrIdPage());
        Assert.Contains("[QR-Code] 003|AB12-CD34|007|", Phone.Screen());

        Tap("Absenden");
        // Sending with no answer selected is refused with a toast.
        Assert.Contains("Toast: Absenden nicht möglich. Es muss mindestens eine Antwort ausgewählt werden", Phone.SystemLog);

        // The vote count is taken first, so the wait below recognises the new row.
        var votes = Server("select Body from Vote").Count;
        Tap("ANTWORT 1 IST RICHTIG");
        // Each tapped answer gets a ✓. Answers 1 and 3 become TFTF in the body, one letter per
        // answer.
        Assert.Contains("ANTWORT 1 IST RICHTIG ✓", Tap("ANTWORT 3 IST RICHTIG"));
        Tap("Absenden");
        Assert.True(Phone.WaitUntil(() => Server("select Body from Vote").Count > votes));
        Assert.Contains("\"Antworten\":\"TFTF\",\"TAN\":\"AB12-CD34\"", (string)Server("select Body from Vote").Last()["Body"]!);
        Assert.True(Phone.WaitUntil(() => Phone.SystemLog.Contains("Toast: Voting gesendet")));
        // After sending, the selection is cleared.
        Assert.DoesNotContain("✓", Phone.Screen());
    }

    [Fact]
    public void Feedback_asks_for_stars_sends_rating_and_comment_and_asks_before_discarding()
    {
        SignIn();
        var start = (StartPage)Phone.CurrentPage;
        // The popup is opened directly on the start page. The leading 20 of its string reappears
        // as Art 20 in the sent body.
        Phone.Ui.Invoke(() => CommunityToolkit.Maui.Views.PopupExtensions.ShowPopup(start, new FeedbackPopup(start, "20/Feedback zu letztem Vortrag")));
        Shows("Feedback zu letztem Vortrag");

        Tap("[ Senden ]");
        // Sending without stars is refused with a toast.
        Assert.Contains("Toast: Bitte bewerten Sie Ihre letzte Fahrlektion von 1 (Schlecht) bis 5 (Sehr gut)", Phone.SystemLog);

        // The rating is typed on the rating line itself, not on the line below.
        Phone.Do($"type {Line("[Bewertung]")} 4");
        Type("Anmerkungen:", "Sehr verständlich");
        // Cancelling after input asks before discarding, and answering Nein keeps the popup open.
        Assert.Contains("Verwerfen?", Tap("[ Abbrechen ]"));
        Phone.Do("answer Nein");
        Assert.Contains("Feedback zu letztem Vortrag", Phone.Screen());

        Tap("[ Senden ]");
        Assert.True(Phone.WaitUntil(() => !Phone.Screen().Contains("Feedback zu letztem Vortrag")), "popup still open");
        var sent = (string)Server("select Body from Feedback").Last()["Body"]!;
        Assert.Contains("\"Anmerkung\":\"Sehr verständlich\",\"Bewertung\":4,\"Art\":20,\"TAN\":\"AB12-CD34\"", sent);
        Assert.Contains("Toast: Feedback gesendet", Phone.SystemLog);
    }

    [Fact]
    public void Info_page_shows_states_syncs_switches_the_relay_opens_settings_and_uploads_the_log()
    {
        SignIn();
        // The camera permission is denied only to show that state on the info page, and is granted
        // again afterwards.
        Phone.Do("perm Camera denied");
        Long("btn_info.png");
        Shows("Kamera -  nicht erteilt");
        Assert.Contains("Standort immer -  erteilt ✓", Phone.Screen());
        Assert.Contains("Datenbankstatus: OK", Phone.Screen());
        Phone.Do("perm Camera granted");

        Assert.True(Phone.WaitUntil(() => !SyncClass.Inst.IsSyncing));
        // Waiting for an idle sync first makes LastSync a baseline. The sync started by the button
        // is then recognised by a later time.
        var lastSync = SyncClass.Inst.LastSync;
        Tap("[ ] Alternative Drehscheibe verwenden");
        Assert.True(CtPreferences.Instance.UseAlternativeEndpoint);
        Tap("Jetzt Synchronisieren");
        Assert.True(Phone.WaitUntil(() => SyncClass.Inst.LastSync > lastSync), "no sync");
        // The backend's latest relay connection must use the alternative host.
        Assert.Equal("relay2.example", Server("select Host from RelayConnection order by rowid desc limit 1").Single()["Host"]);
        // The checkbox is switched back so later tests use the default endpoint.
        Tap("[x] Alternative Drehscheibe verwenden");
        Assert.False(CtPreferences.Instance.UseAlternativeEndpoint);

        Tap("Berechtigungen verwalten");
        // Both buttons only open an external target, which is recorded in the system log.
        Assert.Contains("Geöffnet: android.settings.APPLICATION_DETAILS_SETTINGS package:rensaza", Phone.SystemLog);
        Tap("Fernwartung starten");
        Assert.Contains("Geöffnet: https://play.google.com/store/apps/details?id=com.teamviewer.quicksupport.market", Phone.SystemLog);

        var uploads = Server("select Body from Upload").Count;
        Tap("Fehlerlog hochladen");
        Assert.True(Phone.WaitUntil(() => Server("select Body from Upload").Count > uploads), "log not uploaded");
        var upload = (string)Server("select Body from Upload").Last()["Body"]!;
        Assert.Contains("Subscribing for AB12-CD34", upload);
        // Normalising the first letter lets the preference key match either casing in the uploaded
        // body.
        Assert.Contains("useAlternativeEndpoint", upload.Replace("UseAlternativeEndpoint", "useAlternativeEndpoint"));
        Assert.True(Phone.WaitUntil(() => Phone.SystemLog.Contains("Toast: Log File hochgeladen")));
    }

    [Fact]
    public void The_simulated_crash_ends_the_app_after_confirming()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "RensaZa.sln"))) root = Path.GetDirectoryName(root)!;
        // Device.dll is taken from the build configuration of the tests, the parent folder name of
        // the test binaries such as Debug. It runs on a new data folder.
        var device = Process.Start(new ProcessStartInfo("dotnet",
            [Path.Combine(root, "stubs", "Device", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "Device.dll"), "--data", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true
        })!;
        // Reads output lines until one contains the text and returns every line read. At the end
        // of output it returns what was seen so far.
        string Until(string text)
        {
            var seen = new List<string>();
            while (device.StandardOutput.ReadLine() is { } line)
            {
                seen.Add(line);
                if (line.Contains(text)) break;
            }
            return string.Join("\n", seen);
        }
        // Takes the number in front of the line naming the text. Without a match, int.Parse gets
        // an empty string and throws.
        int Number(string screen, string text) => int.Parse(Regex.Match(screen, @"(\d+)  [^\n]*" + Regex.Escape(text)).Groups[1].Value);

        // A long press on the info button opens the info page, and the crash button then asks for
        // confirmation.
        device.StandardInput.WriteLine($"long {Number(Until("btn_start.png"), "btn_info.png")}");
        device.StandardInput.WriteLine($"tap {Number(Until("Fehlerlog hochladen"), "Absturz simulieren")}");
        Until("[Ja]");
        device.StandardInput.WriteLine("answer Ja");
        // ReadToEnd returns once the process closes its output. The message and exit code 1 show
        // that the crash ended the app.
        var end = device.StandardOutput.ReadToEnd();
        device.WaitForExit();

        Assert.Contains("Die App wurde beendet: System.Exception: Simulated crash: User requested crash.", end);
        Assert.Equal(1, device.ExitCode);
    }
}
