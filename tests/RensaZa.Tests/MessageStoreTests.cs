/*
 * Tests the phone's local message store and the preferences dump for the fixture ticket. The first
 * test saves an outgoing message and follows it into the upload queue tables. The second parses
 * the dump as JSON.
 */
using RensaZa.Database.DataService;
using RensaZa.Utils;

namespace RensaZa.Tests;

/// <summary>The phone's local message store and the preferences dump.</summary>
public class MessageStoreTests(PhoneFixture fixture) : PhoneTest(fixture)
{
    [Fact]
    public void Sent_messages_are_stored_with_their_attachment_queued_and_marked_as_seen()
    {
        SignIn();
        // The new message is the last one returned. Its sent time doubles as its timestamp.
        PushNachrichten2DataService.SaveNeueNachricht("Kann ich die Stunde verschieben?", "foto", "jpg", [1, 2, 3], null);

        var message = PushNachrichten2DataService.GetNachrichten()!.Last();
        Assert.Equal("Kann ich die Stunde verschieben?", message.Text);
        Assert.NotNull(message.KDGesendet);
        Assert.Equal(message.KDGesendet, message.Timestamp);
        Assert.Equal(0L, message.Anz);
        var queued = Local.Rows($"select * from cutSMSCTON where _id = {message._id}").Single();
        Assert.Equal("AB12-CD34", queued["TAN"]);
        // The queued row carries the ticket and the compressed attachment; Decompress restores the
        // original three bytes.
        Assert.Equal([1, 2, 3], RensaZa.Database.NorsavanCompress.Decompress((byte[])queued["Datei"]!));

        Assert.Null(message.KDAngezeigt);
        // Marking a message as seen sets KDAngezeigt. It also queues a row keyed by the message id
        // and the ticket.
        PushNachrichten2DataService.SetKdAngezeigt(false);
        Assert.NotNull(PushNachrichten2DataService.GetNachrichten()!.Last().KDAngezeigt);
        Assert.Single(Local.Rows($"select 1 from cutSMSCTONKDAngezeigt where _id = {message._id} and TAN = 'AB12-CD34'"));
        Assert.Empty(PushNachrichten2DataService.GetAllAttachments(message._id)!);
    }

    [Fact]
    public void The_preferences_dump_holds_every_stored_preference()
    {
        SignIn();
        var dump = Newtonsoft.Json.Linq.JObject.Parse(CtPreferences.Dump());
        Assert.Equal("AB12-CD34", (string?)dump["Ticket"]);
        Assert.Equal("007", (string?)dump["LicenceIdPadded"]);
        Assert.Equal("Anna", (string?)dump["Firstname"]);
        Assert.Equal(false, (bool?)dump["UseAlternativeEndpoint"]);
    }
}
