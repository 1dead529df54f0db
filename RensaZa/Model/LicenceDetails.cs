/*
 * Holds licence and contact details read from and written to JSON with Newtonsoft. JsonProperty
 * keys set the JSON names, which differ from several field names.
 */
using Newtonsoft.Json;

namespace RensaZa.Model;

public class LicenceDetails
{
    /// <summary>Arbeitszeiten für Büro</summary>
    [JsonProperty("Buerozeiten")]
    public string BusinessHours;

    [JsonProperty("CTMobileDesign")]
    public string Cover;

    [JsonProperty("EMail")]
    public string EMail;

    [JsonProperty("Facebook")]
    public string Facebook;

    [JsonProperty("FacebookID")]
    public string Instagram;

    /// <summary>
    /// The initialized defaults stay in place when the JSON lacks the matching key.
    /// </summary>
    [JsonProperty("AendDatum")]
    public DateTime? AendDatum = DateTime.MinValue;

    [JsonProperty("Nummer")]
    public string Licence;

    [JsonProperty("Code")]
    public int LicenceId = 1;

    [JsonProperty("Lizenztext")]
    public string Lizenztext = "Von Ihrer Fahrschule";

    [JsonProperty("Life")]
    public int? Life;

    [JsonProperty("LifeF5")]
    public int? LifeF5;

    [JsonProperty("LifeF6")]
    public int? LifeF6;

    [JsonProperty("LifeF7")]
    public int? LifeF7;

    [JsonProperty("Ort")]
    public string Ort;

    [JsonProperty("PLZ")]
    public string Postalcode;

    [JsonProperty("Strasse")]
    public string Strasse;

    [JsonProperty("Telefon1")]
    public string Telefon1;

    [JsonProperty("Telefon1SMS")]
    public string Telefon1Sms;

    [JsonProperty("Telefon2")]
    public string Telefon2;

    [JsonProperty("Telefon2SMS")]
    public string Telefon2Sms;

    [JsonProperty("Uebungsplatz")]
    public string TrainingGround;

    [JsonProperty("WebAdr")]
    public string WebAdr;

    /// <summary>
    /// Blank or whitespace input gives null instead of an object; ToString writes the same JSON key
    /// names back.
    /// </summary>
    public static LicenceDetails FromJson(string s) =>
        string.IsNullOrWhiteSpace(s) ? null : JsonConvert.DeserializeObject<LicenceDetails>(s);
    public override string ToString() => JsonConvert.SerializeObject(this);
}
