/*
 * Exercises sign-in on the simulated phone. Paths covered are scanning a pipe-separated app QR
 * code or a portal link, opening the app with a link or install referrer, and signing off by
 * confirming a long press on the headline. The tests check the credential held by
 * AuthenticationManager, the sync timestamp, messaging topics and the screen text. Server rows are
 * changed temporarily to provoke a failed sign-in. Most tests begin with SignOff, so they start
 * signed out whatever ran before.
 */
using System.Diagnostics;
using Plugin.Firebase.CloudMessaging;
using RensaZa.Database;
using RensaZa.Model;
using RensaZa.Utils;
using RensaZa.Utils.Api;

namespace RensaZa.Tests;

public class SignInTests(PhoneFixture fixture) : PhoneTest(fixture)
{
    /// <summary>
    /// Builds the app's QR payload: fixed fields separated by '|', the ticket in the second field,
    /// a name and birth date, and the password encrypted by NorsavanEncrypting to Base64.
    /// </summary>
    private static string Code(string ticket, string password) =>
        $"003|{ticket}|007||Anna|Muster|2008-03-14|{NorsavanEncrypting.EncryptStringToBase64String(password)}|false";

    /// <summary>
    /// Scan taps the scan button and waits for the camera view, then hands the code to the phone's
    /// scan command.
    /// </summary>
    private void Scan(string code)
    {
        Tap("btn_scan.png");
        Shows("[Kamera]");
        Phone.Do("scan " + code);
    }

    private void SignOff()
    {
        // Returns at once when no credential is held, so any test can call it first.
        if (AuthenticationManager.Inst.CurrentCredential is null) return;
        Long("Willkommen bei RensaZa!");
        Phone.Do("answer Ja");
        // The sign-off is confirmed with "Ja", and the method waits until the credential is gone.
        Assert.True(Phone.WaitUntil(() => AuthenticationManager.Inst.CurrentCredential is null));
    }

    [Fact]
    public void Scanning_the_apps_QR_code_signs_in_syncs_and_subscribes_the_tickets_topic()
    {
        SignOff();
        // LastSync is captured before scanning, so the later comparison proves that a sync ran
        // after this sign-in.
        var lastSync = SyncClass.Inst.LastSync;
        Scan(Code(PhoneFixture.Ticket, PhoneFixture.Password));
        Shows("StartPage");
        Assert.True(Phone.WaitUntil(() => SyncClass.Inst.LastSync > lastSync), "no sync after sign-in");
        // The topic list must hold exactly the signed-in ticket, nothing more.
        Assert.Equal([PhoneFixture.Ticket], FirebaseCloudMessagingImplementation.Topics);

        Long("btn_info.png");
        Shows("Anna Muster");
        Assert.Contains(PhoneFixture.Ticket, Phone.Screen());
    }

    [Fact]
    public void An_unknown_ticket_shows_the_connection_error()
    {
        SignOff();
        Scan(Code("ZZ99-ZZ99", "Irgendwas"));
        Assert.True(Phone.WaitUntil(() => Phone.SystemLog.Contains("Toast: Bitte überprüfen Sie Ihre Internetverbindung und versuchen Sie es erneut")));
        Assert.Null(AuthenticationManager.Inst.CurrentCredential);
        Assert.Contains("NorsavanScannerPage", Phone.Screen());
    }

    [Fact]
    public void A_ticket_whose_details_cannot_be_stored_is_signed_off_and_the_scanner_waits_for_the_next_code()
    {
        SignOff();
        // The licence is read before it is cleared so that the finally block can put it back;
        // Single also asserts that exactly one row matched.
        var licence = Server("select Lizenz from Ticket where Ticket = 'NO00-GA42'").Single()["Lizenz"]!;
        Server("update Ticket set Lizenz = null where Ticket = 'NO00-GA42'");
        try
        {
            // Splitting the log on "UpdateTanDetails" yields one piece more than the number of
            // occurrences, so any new entry raises the count; with no log file the count is 0.
            int Failures() => File.Exists(LogUtils.LogFile) ? File.ReadAllText(LogUtils.LogFile).Split("UpdateTanDetails").Length : 0;
            var failures = Failures();
            Scan(Code("NO00-GA42", "Herbst2026"));
            Assert.True(Phone.WaitUntil(() => Failures() > failures), "the details were stored");
            // Settle lets the sign-off that follows the failure finish before the credential and
            // screen are checked.
            Phone.Settle();
            Assert.Null(AuthenticationManager.Inst.CurrentCredential);
            Assert.Contains("NorsavanScannerPage", Phone.Screen());
        }
        finally
        {
            // Restored in finally so that the ticket is back to normal for other tests even when
            // an assertion fails.
            Server("update Ticket set Lizenz = @p0 where Ticket = 'NO00-GA42'", licence);
        }
    }

    [Fact]
    public void Long_compressed_text_comes_back_whole_from_the_cipher()
    {
        // The concatenated numbers 0 to 19999 give a long text; compression is switched on for
        // both the encrypt and decrypt calls.
        var text = string.Concat(Enumerable.Range(0, 20000).Select(i => i.ToString()));
        Assert.Equal(text, NorsavanEncrypting.DecryptByteArrayToString(NorsavanEncrypting.EncryptStringToByteArray(text, true), true));
    }

    [Fact]
    public void A_portal_link_signs_in_when_scanned_and_when_the_app_is_opened_with_it()
    {
        SignOff();
        Scan("https://app2.portal.example/login?username=CE77-XY99&password=Winter2026");
        Assert.True(Phone.WaitUntil(() => AuthenticationManager.Inst.CurrentCredential?.Ticket == "CE77-XY99"));
        Assert.True(AuthenticationManager.Inst.CurrentCredential!.Stage);
        Shows("StartPage");

        // Opening the app with the referrer link replaces the current credential without a
        // sign-off first.
        Phone.Do($"link {PhoneFixture.Referrer}");
        Assert.True(Phone.WaitUntil(() => AuthenticationManager.Inst.CurrentCredential?.Ticket == PhoneFixture.Ticket));
        Assert.Equal("Anna Muster", AuthenticationManager.Inst.CurrentCredential!.DisplayName);
    }

    [Fact]
    public void Headline_long_press_signs_off_after_confirming_and_the_default_customisation_returns()
    {
        SignIn();
        Long("Willkommen bei RensaZa!");
        // Answering "Nein" must leave the user signed in.
        Phone.Do("answer Nein");
        Assert.NotNull(AuthenticationManager.Inst.CurrentCredential);

        SignOff();
        Assert.Same(Customisation.Default, AuthenticationManager.Inst.CurrentCustomisation);
        Assert.Empty(FirebaseCloudMessagingImplementation.Topics);
        Assert.DoesNotContain("btn_fahrtenbuch.png", Phone.Screen());
        // Signs in again so that later tests find a credential.
        SignIn();
    }

    [Fact]
    public void The_refused_licence_leaves_QR_ID_feedback_and_driving_log_unavailable()
    {
        SignIn();
        foreach (var button in new[] { "btn_vortrag.png", "btn_feedback.png", "btn_fahrtenbuch.png" })
        {
            Assert.Contains("Nicht verfügbar", Tap(button));
            // The "Nicht verfügbar" dialog is closed with an empty answer before the next button
            // is tapped.
            Phone.Do("answer ");
        }
        Assert.Contains("StartPage", Phone.Screen());
    }

    [Fact]
    public void The_first_start_signs_in_with_the_install_referrer_from_the_store()
    {
        // Walks up from the test output folder until it reaches the folder holding the solution
        // file.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "RensaZa.sln"))) root = Path.GetDirectoryName(root)!;
        // The name of the folder above the output folder is taken as the build configuration, so
        // the device stub from the same configuration is run.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        // A separate Device process starts with a fresh temporary data folder and the referrer,
        // like a first start after installing from the store.
        var device = Process.Start(new ProcessStartInfo("dotnet",
            [Path.Combine(root, "stubs", "Device", "bin", configuration, "net10.0", "Device.dll"), "--data", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), "--referrer", PhoneFixture.Referrer])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true
        })!;
        // Commands go to the process over standard input; ReadToEnd returns only after "quit" ends
        // its output.
        device.StandardInput.WriteLine("wait 4000");
        device.StandardInput.WriteLine("long 7");
        device.StandardInput.WriteLine("quit");
        var output = device.StandardOutput.ReadToEnd();
        device.WaitForExit();

        Assert.Contains("===== InfoPage =====", output);
        Assert.Contains("Anna Muster", output);
    }
}
