namespace RensaZa.Tests;

public class StartTests(PhoneFixture fixture) : PhoneTest(fixture)
{
    [Fact]
    public void Start_page_shows_headline_contacts_on_info_and_the_info_page_on_long_press()
    {
        Assert.Contains("StartPage", Phone.Screen());
        Assert.Contains("Willkommen bei RensaZa!", Phone.Screen());

        if (Phone.Screen().Contains("btn_anruf.png")) Tap("btn_info.png");
        var contacts = Tap("btn_info.png");
        Assert.Contains("Mo-Do 08:30 - 12:00", contacts);
        Assert.Contains("btn_anruf.png", contacts);
        Assert.DoesNotContain("btn_anruf.png", Tap("btn_info.png"));

        Assert.Contains("InfoPage", Long("btn_info.png"));
        Assert.Contains("StartPage", Phone.Do("back"));

        Phone.Do("back");
        Assert.Contains("Startbildschirm (App im Hintergrund)", Phone.SystemLog);
    }
}
