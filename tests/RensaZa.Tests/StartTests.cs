/*
 * Checks the start page: the headline, the contacts panel that tapping the info button toggles,
 * and the info page reached by long press with its handler on the UI thread. It also checks back
 * navigation to the home screen and that a three-button alert closed with the back key answers
 * with its cancel text.
 */
using RensaZa.Pages;

namespace RensaZa.Tests;

public class StartTests(PhoneFixture fixture) : PhoneTest(fixture)
{
    [Fact]
    public void Start_page_shows_headline_contacts_on_info_and_the_info_page_on_long_press()
    {
        Assert.Contains("StartPage", Phone.Screen());
        Assert.Contains("Willkommen bei RensaZa!", Phone.Screen());

        // If the call button is already visible, the contacts are open, so one tap closes them
        // before the tap that is checked.
        if (Phone.Screen().Contains("btn_anruf.png")) Tap("btn_info.png");
        var contacts = Tap("btn_info.png");
        Assert.Contains("Mo-Do 08:30 - 12:00", contacts);
        Assert.Contains("btn_anruf.png", contacts);
        Assert.DoesNotContain("btn_anruf.png", Tap("btn_info.png"));

        bool? onUi = null;
        // The info ImageButton is looked up on the UI thread so that a LongPressing handler can
        // record which thread it runs on.
        var info = Phone.Ui.Invoke(() => ((IVisualTreeElement)Phone.CurrentPage).GetVisualTreeDescendants().OfType<Views.ImageButton>()
            .Single(b => (b.Source as FileImageSource)?.File == "btn_info.png"));
        info.LongPressing += (_, _) => onUi = Phone.Ui.IsCurrent;
        Assert.Contains("InfoPage", Long("btn_info.png"));
        Assert.True(onUi, "the long press was handled off the UI thread");
        Assert.Contains("StartPage", Phone.Do("back"));

        // A second back from the start page sends the app to the background.
        Phone.Do("back");
        Assert.Contains("Startbildschirm (App im Hintergrund)", Phone.SystemLog);
    }

    [Fact]
    public void A_three_button_dialog_left_with_the_back_key_answers_cancel()
    {
        // ShowAlert3 returns a task that stays pending until the dialog closes, so it is awaited
        // only after the back key.
        var answer = Phone.Ui.Invoke(() => PageBase.ShowAlert3("Fahrt", "Weiter aufzeichnen?", "Ja", "Nein", "Abbrechen"));
        Assert.Contains("[Abbrechen]", Phone.Screen());
        Phone.Do("back");
        Assert.True(answer.Wait(3000), "the dialog's answer never came");
        Assert.Equal("Abbrechen", answer.Result);
        Assert.Contains("StartPage", Phone.Screen());
    }
}
