/*
 * Shares one simulated phone among all test classes and gives them helpers that read its numbered
 * screen text and send it commands. The fixture starts the handset once on a fresh temp folder,
 * passes it a sign-in link as install referrer and waits for that ticket. xUnit's collection
 * fixture hands the same instance to every PhoneTest. Each test's constructor pops to the root
 * page and reopens the app, so every test starts from the start page whatever the previous test
 * left.
 */
using System.Text.RegularExpressions;
using RensaZa.Device;
using RensaZa.Utils.Api;

namespace RensaZa.Tests;

/// <summary>
/// One phone for all tests: the app is started once per process, as Android starts it, on a
/// fresh data folder; the first start hands over the install referrer of the seeded ticket.
/// </summary>
public sealed class PhoneFixture
{
    public const string Ticket = "AB12-CD34", Password = "Sommer2026";
    public const string Referrer = $"https://www.portal.example/login?username={Ticket}&password={Password}";

    public PhoneFixture()
    {
        Phone = Handset.Start(Path.Combine(Path.GetTempPath(), "rensaza-tests-" + Guid.NewGuid().ToString("N")), Referrer, Seed.Gates());
        // Waits up to 20 s. The result is not checked here; a failed sign-in shows up in the first
        // SignIn assertion.
        Phone.WaitUntil(() => AuthenticationManager.Inst.CurrentCredential?.Ticket == Ticket, 20000);
    }

    public Handset Phone { get; }
}

[CollectionDefinition("Phone")]
public class PhoneCollection : ICollectionFixture<PhoneFixture>;

[Collection("Phone")]
public abstract class PhoneTest
{
    protected PhoneTest(PhoneFixture fixture)
    {
        Phone = fixture.Phone;
        Phone.Ui.Invoke(() => Phone.Window.Page!.Navigation.PopToRootAsync(false));
        Phone.Do("open");
    }

    protected Handset Phone { get; }

    /// <summary>Number of the first screen line containing the text.</summary>
    protected int Line(string text)
    {
        // Screen lines begin with their number followed by two spaces. The first line containing
        // the escaped text wins, so a line "14  btn_info.png" gives 14. If no line matches, the
        // assertion shows the whole screen.
        var match = Regex.Match(Phone.Screen(), @"^\s*(\d+)  .*" + Regex.Escape(text), RegexOptions.Multiline);
        Assert.True(match.Success, $"\"{text}\" is not on the screen:\n{Phone.Screen()}");
        return int.Parse(match.Groups[1].Value);
    }

    protected string Tap(string text) => Phone.Do($"tap {Line(text)}");
    protected string Long(string text) => Phone.Do($"long {Line(text)}");
    /// <summary>
    /// An input box sits on the line after its label, hence the +1.
    /// </summary>
    protected string Type(string field, string value) => Phone.Do($"type {Line(field) + 1} {value}");

    protected void Shows(string text, int milliseconds = 10000) =>
        Assert.True(Phone.WaitFor(text, milliseconds), $"\"{text}\" did not appear:\n{Phone.Screen()}");

    protected void SignIn(string ticket = PhoneFixture.Ticket, string password = PhoneFixture.Password)
    {
        // The sign-in link is followed only when another ticket is active. In both cases the
        // method waits until the ticket is current.
        if (AuthenticationManager.Inst.CurrentCredential?.Ticket != ticket)
            Phone.Do($"link https://www.portal.example/login?username={ticket}&password={password}");
        Assert.True(Phone.WaitUntil(() => AuthenticationManager.Inst.CurrentCredential?.Ticket == ticket), "sign-in failed");
    }

    protected void Open(Func<Page> page)
    {
        // The page is built and pushed without animation on the UI thread. Settle runs before the
        // test reads the screen.
        Phone.Ui.Invoke(() => Phone.Window.Page!.Navigation.PushAsync(page(), false));
        Phone.Settle();
    }

    /// <summary>Rows of the Backend's store (stubs/setup.sh starts it).</summary>
    protected static List<Dictionary<string, object?>> Server(string sql, params object[] parameters) =>
        SqliteFile.Rows(Path.Combine(Environment.GetEnvironmentVariable("RENSAZA_BACKEND_DIR") ?? "/tmp/rensaza-backend", "backend.sqlite"), sql, parameters);
}
