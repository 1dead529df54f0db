/*
 * Drives the phone through the info screen's contact buttons, the start and training buttons, the
 * messages page and push notifications. Each test checks the system log lines, the screen text or
 * the backend rows that result. Every test that signs in starts with SignIn. The tests that switch
 * to another ticket sign back in to the fixture ticket at the end, because all tests share one
 * phone and its signed-in state. Contact returns only the log lines written after a single tap, so
 * earlier output cannot satisfy an assertion.
 */
using System.Reflection;
using RensaZa.Database.DataService;
using RensaZa.Model;
using RensaZa.Pages;
using RensaZa.Utils;
using RensaZa.Utils.Api;

namespace RensaZa.Tests;

public class ContactsAndWebTests(PhoneFixture fixture) : PhoneTest(fixture)
{
    private string Contact(string button)
    {
        // Taps the info button only when the call button is not already on screen, so the contact
        // buttons are visible before the tap below.
        if (!Phone.Screen().Contains("btn_anruf.png")) Tap("btn_info.png");
        // The log length is recorded before the tap, and only the lines added after it are
        // returned: a log of 12 lines that grows to 13 returns just the 13th. If no line arrives
        // within 3000 ms, the result is empty and the caller's Contains fails.
        var count = Phone.SystemLog.Count;
        Tap(button);
        Phone.WaitUntil(() => Phone.SystemLog.Count > count, 3000);
        return string.Join("\n", Phone.SystemLog.Skip(count));
    }

    [Fact]
    public void Contact_buttons_open_dialer_mail_browser_and_maps_for_the_default_customisation_or_say_what_is_missing()
    {
        SignIn();
        // The expected strings below come from the default customisation. It has no SMS number,
        // social pages or training grounds, so those buttons only raise a toast.
        Assert.Same(Customisation.Default, AuthenticationManager.Inst.CurrentCustomisation);
        Assert.Contains("Telefon: +43 1 234 56 78", Contact("btn_anruf.png"));
        Assert.Contains("Geöffnet: mailto:office@vendor.example", Contact("btn_email.png"));
        Assert.Contains("Browser: https://www.vendor.example/", Contact("btn_homepage.png"));
        Assert.Contains("Karte: Musterstraße 1, 1234 Musterstadt, AT (Standort)", Contact("btn_location_norsavan.png"));
        Assert.Contains("Toast: Keine Telefonnummer für SMS hinterlegt", Contact("btn_sms.png"));
        Assert.Contains("Toast: Keine Facebook Seite hinterlegt", Contact("btn_facebook.png"));
        Assert.Contains("Toast: Keine Instagram Seite hinterlegt", Contact("btn_instagram.png"));
        Assert.Contains("Toast: Keine Adresse für einen Übungsplatz hinterlegt", Contact("btn_training_grounds.png"));
    }

    [Fact]
    public void With_the_schools_customisation_several_entries_offer_a_choice()
    {
        SignIn();
        // The customisation row arrives by sync, so the test waits for it before building a
        // customisation from it.
        Assert.True(Phone.WaitUntil(() => CustomisationDataService.GetCustomisationDataRow() != null), "personalisation not synced");
        Customisation School() => new(new LicenceDetails { Lizenztext = "Fahrschule Muster" },
            CustomisationDataService.GetCustomisationDataRow(), CustomisationDataService.GetTrainingGroundsDataRows());
        var school = School();
        // Two customisations built from the same rows must compare equal.
        Assert.Equal(school, School());
        // Behind the licence: every sync puts the default back while no licence file exists.
        void Touch(string button)
        {
            // The assignment waits until no sync is running, so no reset can land between the
            // assignment and the tap. The assignment itself runs on the UI thread.
            Assert.True(Phone.WaitUntil(() => !RensaZa.Database.SyncClass.Inst.IsSyncing));
            Phone.Ui.Invoke(() => AuthenticationManager.Inst.CurrentCustomisation = school);
            if (!Phone.Screen().Contains("btn_anruf.png")) Tap("btn_info.png");
            Tap(button);
        }

        Touch("btn_anruf.png");
        // With several phone numbers the app offers a choice, shown as bracketed options;
        // answering picks one by its label.
        Assert.Contains("[Mobil]", Phone.Screen());
        Phone.Do("answer Mobil");
        Assert.Contains("Telefon: +436641234567", Phone.SystemLog);

        Touch("btn_sms.png");
        Assert.Contains("Geöffnet: sms:+436641234567", Phone.SystemLog);

        Touch("btn_training_grounds.png");
        Phone.Do("answer Übungsplatz Süd");
        Assert.Contains("Karte: Südring 2, 8055 Graz, AT (Übungsplatz)", Phone.SystemLog);

        Touch("btn_anruf.png");
        var before = Phone.SystemLog.Count;
        Phone.Do("answer Abbrechen");
        // Only the log lines after 'before' are searched, so a cancelled choice must add no dialer
        // line of its own.
        Assert.DoesNotContain(Phone.SystemLog.Skip(before), l => l.StartsWith("Telefon:"));
        // Restores the default so that later tests on the shared phone do not see the school's
        // data.
        Phone.Ui.Invoke(() => AuthenticationManager.Inst.CurrentCustomisation = Customisation.Default);
    }

    [Fact]
    public void Start_opens_the_portal_signed_in_and_a_ced_ticket_the_partners_training_with_its_token()
    {
        SignIn();
        Tap("btn_start.png");
        Shows("Angemeldet als Anna Muster");
        // The fixture ticket's start button opens the portal inside the app, already signed in.
        Assert.Contains("ExternalWebPage", Phone.Screen());

        Phone.Do("back");
        SignIn("CE77-XY99", "Winter2026");
        Tap("btn_start.png");
        // For this ticket the start button opens an external browser instead, with the escaped
        // token in the query.
        Assert.Contains("Browser: https://webtraining.partner.example/auth/login?token=ced-token-7f3a", Phone.SystemLog);

        Tap("btn_ausbildung.png");
        Shows("Bernd Beispiel: ");
        // The training button shows the portal's training page in a web view.
        Assert.Contains("[Web] https://www.portal.example/training", Phone.Screen());
        SignIn();
    }

    [Fact]
    public void Messages_page_signs_in_then_shows_the_messages_reloads_on_push_and_closes_on_a_foreign_page()
    {
        SignIn("CE77-XY99", "Winter2026");
        Tap("btn_nachrichten.png");
        Shows("Ihre nächste Fahrstunde ist am Montag um 16:00.");
        Assert.Contains("[Web] https://www.portal.example/messages", Phone.Screen());

        // A message is inserted directly into the backend store for the signed-in ticket. The push
        // below then makes the open page reload and show it.
        Server("insert into Nachricht values ('CE77-XY99', 'Prüfungstermin steht fest.')");
        Phone.Do("push Neue Nachricht");
        Shows("Prüfungstermin steht fest.");

        Tap("[Link] Zum Portal");
        Shows("StartPage");
        // The MessageReceived field is private, so it is read by reflection. A null delegate
        // counts as no handlers through the empty fallback. No handler may target a MessagesPage,
        // which shows the page unsubscribed when it left.
        var received = typeof(NotificationManager).GetField(nameof(NotificationManager.MessageReceived), BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.DoesNotContain((received.GetValue(NotificationManager.Inst) as Delegate)?.GetInvocationList() ?? [], handler => handler.Target is MessagesPage);
        SignIn();
    }

    [Fact]
    public void A_tapped_push_notification_opens_the_messages()
    {
        SignIn();
        Phone.Do("push Ihre Fahrschule");
        Shows("[Benachrichtigung] Ihre Fahrschule");
        // Tapping the notification navigates to MessagesPage, which then loads the stored welcome
        // message.
        Phone.Do("tapnotification");
        Shows("MessagesPage");
        Shows("Willkommen in der Fahrschule Muster!");
    }

    [Fact]
    public void Endpoints_sign_in_on_the_tickets_portal_with_escaped_credentials()
    {
        var stage = new Credential("AB12-CD34", "p&w=1 ü", true, "", 7, "", "Anna", "Muster", DateTime.MinValue);
        // The password is percent-encoded as UTF-8: & becomes %26, = becomes %3D, a space becomes
        // %20 and ü becomes %C3%BC. A null credential gives the plain homepage.
        Assert.Equal("https://stage.portal.example/login?username=AB12-CD34&password=p%26w%3D1%20%C3%BC", RensaZaEndpoints.HomepageWithLogin(stage));
        Assert.Equal("https://www.portal.example/", RensaZaEndpoints.HomepageWithLogin(null));
        // + is escaped as %2B, so the server does not read it as a space.
        Assert.Equal("token=a%2Bb", new Query { ("token", "a+b") }.ToString());
        // Licence number 7 is padded to three digits.
        Assert.Equal("007", stage.LicenceIdPadded);
    }
}
