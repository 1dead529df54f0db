/*
 * Holds an immutable training ground, plus Newtonsoft models for a TAN details response: an error
 * and a success string, and data with an array of TanDetails. JSON keys come from the JsonProperty
 * attributes.
 */
namespace RensaZa.Model;

public class TrainingGround
{
    public TrainingGround(long id, string displayName, string address, bool accessible)
    {
        Id = id;
        DisplayName = displayName;
        Address = address;
        Accessible = accessible;
    }

    public long Id { get; }
    public string DisplayName { get; }
    public string Address { get; }
    public bool Accessible { get; }
}

public class TanDetails
{
    [Newtonsoft.Json.JsonProperty("address")]
    public string Address;

    [Newtonsoft.Json.JsonProperty("birthDate")]
    public DateTime? BirthDate;

    [Newtonsoft.Json.JsonProperty("city")]
    public string City;

    [Newtonsoft.Json.JsonProperty("createDate")]
    public DateTime? CreateDate;

    [Newtonsoft.Json.JsonProperty("email")]
    public string Email;

    [Newtonsoft.Json.JsonProperty("examDate")]
    public DateTime? ExamDate;

    [Newtonsoft.Json.JsonProperty("firstname")]
    public string Firstname;

    [Newtonsoft.Json.JsonProperty("lastname")]
    public string Lastname;

    [Newtonsoft.Json.JsonProperty("license")]
    public string License;

    [Newtonsoft.Json.JsonProperty("LoginToken")]
    public string LoginToken;

    [Newtonsoft.Json.JsonProperty("rfid")]
    public string Rfid;

    [Newtonsoft.Json.JsonProperty("title")]
    public string Title;

    [Newtonsoft.Json.JsonProperty("validTo")]
    public DateTime? ValidTo;

    [Newtonsoft.Json.JsonProperty("validToSystem")]
    public DateTime? ValidToSystem;

    [Newtonsoft.Json.JsonProperty("zip")]
    public string Zip;

    /// <summary>
    /// Pads on the left with zeros to at least three characters; for example, "7" becomes "007",
    /// and longer values stay unchanged. A null License throws.
    /// </summary>
    public string PaddedLicense => License.PadLeft(3, '0');
}

public class TanDetailsResponse
{
    [Newtonsoft.Json.JsonProperty("data")]
    public TanDetailsResponseData Data;

    [Newtonsoft.Json.JsonProperty("error")]
    public string Error;

    [Newtonsoft.Json.JsonProperty("success")]
    public string Success;
}

public class TanDetailsResponseData
{
    [Newtonsoft.Json.JsonProperty("tandetails")]
    public TanDetails[] TanDetails;
}
