using RensaZa.Database;

namespace RensaZa.Model;

/// <summary>
/// The signed-in learner: the ticket with its password and the details the portal returned.
/// </summary>
public class Credential
{
    public Credential(string ticket, string password, bool stage, string loginToken, int licenceId, string titles,
        string firstname, string lastname, DateTime birthDate)
    {
        Ticket = ticket;
        Password = password;
        Stage = stage;
        LoginToken = loginToken;
        LicenceId = licenceId;
        Titles = titles;
        Firstname = firstname;
        Lastname = lastname;
        BirthDate = birthDate;
    }

    public string Ticket { get; }
    public string Password { get; }
    public bool Stage { get; }
    public string LoginToken { get; }
    public int LicenceId { get; }
    public string Titles { get; }
    public string Firstname { get; }
    public string Lastname { get; }
    public DateTime BirthDate { get; }

    /// <summary>The driving school's licence number padded to three digits, e.g. 7 as "007".</summary>
    public string LicenceIdPadded => LicenceId.ToString().PadLeft(3, '0');

    public string DisplayName => string.Join(" ", new[] { Titles, Firstname, Lastname }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Tickets that come with a login token for the partner's training platform are "ced" tickets.
    /// </summary>
    public string TicketType => string.IsNullOrEmpty(LoginToken) ? "" : "ced";

    /// <summary>
    /// The learner's code in the app's QR format, which the start page's scanner signs in with:
    /// 003|ticket|licence|titles|firstname|lastname|birth date|encrypted password|stage.
    /// </summary>
    public string Barcode => string.Join("|", "003", Ticket, LicenceIdPadded, Titles, Firstname, Lastname,
        BirthDate.ToString("yyyy-MM-dd"), NorsavanEncrypting.EncryptStringToBase64String(Password), Stage ? "true" : "false");
}
