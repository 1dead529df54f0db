/*
 * Builds display settings (headline, business hours, contact maps, training grounds, cover image
 * and three feature switches) from licence details, optionally overlaid by a customisation row,
 * with a fixed fallback in Default. Contact fields arrive as '|'-separated entries of the form
 * "text (label)": SplitPipeFormat breaks them apart, and SplitToDictionary turns them into
 * label-to-text maps, applying a per-channel transform to each text. The three-argument
 * constructor runs the licence-details constructor first, then replaces values wherever the row
 * has content. Instances compare by content through Equals and the == and != operators.
 */
namespace RensaZa.Model;

public class Customisation : IEquatable<Customisation>
{
    /// <summary>
    /// Label-to-text maps, one per contact channel. All start empty, so a channel without source
    /// data exposes an empty map, not null. Constructors may swap in a freshly built map, which
    /// readonly still allows inside a constructor.
    /// </summary>
    private readonly Dictionary<string, string> _address = new Dictionary<string, string>();

    private readonly Dictionary<string, string> _email = new Dictionary<string, string>();

    private readonly Dictionary<string, string> _facebook = new Dictionary<string, string>();

    private readonly Dictionary<string, string> _homepage = new Dictionary<string, string>();

    private readonly Dictionary<string, string> _instagram = new Dictionary<string, string>();

    private readonly Dictionary<string, string> _messageNumber = new Dictionary<string, string>();

    private readonly Dictionary<string, string> _phoneNumber = new Dictionary<string, string>();

    /// <summary>
    /// Keeps an http scheme, replaces any other scheme with https, and returns the full URI text.
    /// UriBuilder throws UriFormatException on text it cannot parse, which aborts the constructor
    /// that called it.
    /// </summary>
    private static readonly Func<string, string, string> HomepageTransform = (_, s) =>
    {
        UriBuilder b = new UriBuilder(s);
        if (b.Scheme != "http")
        {
            b.Scheme = "https";
        }

        return b.Uri.ToString();
    };

    /// <summary>
    /// Removes spaces, slashes and hyphens, e.g. "12 / 34-5" becomes "12345"; the label argument is
    /// ignored.
    /// </summary>
    private static readonly Func<string, string, string> PhoneNumberTransform = (_, s) => s.Replace(" ", "")
                                                                                           .Replace("/", "")
                                                                                           .Replace("-", "");

    /// <summary>
    /// Same cleanup as for phone numbers, applied to the numbers offered for messages.
    /// </summary>
    private static readonly Func<string, string, string> MessageNumberTransform = (_, s) => s.Replace(" ", "")
                                                                                             .Replace("/", "")
                                                                                             .Replace("-", "");

    /// <summary>
    /// Static initialisers run in textual order, so this must stay above Default, which reads it;
    /// placed below, Default would get a null headline.
    /// </summary>
    public static readonly string DefaultHeadline = $"Willkommen bei {AppInfo.Name}!";

    public Color HeadlineColor { get; init; } = Color.FromArgb("#7E7E7E");

    /// <summary>
    /// Stays empty unless a constructor finds training-ground data.
    /// </summary>
    public IEnumerable<TrainingGround> TrainingGrounds { get; } = Array.Empty<TrainingGround>();

    /// <summary>
    /// Builds settings from licence details alone. The address is taken only when street, postal
    /// code and town are all non-blank, and it is stored with itself as both label and text.
    /// </summary>
    public Customisation(LicenceDetails details)
    {
        Headline = details.Lizenztext;
        BusinessHours = String.IsNullOrWhiteSpace(details.BusinessHours) ? null : details.BusinessHours;

        if (!String.IsNullOrWhiteSpace(details.Strasse) &&
            !String.IsNullOrWhiteSpace(details.Postalcode) &&
            !String.IsNullOrWhiteSpace(details.Ort))
        {
            string address = $"{details.Strasse}\n{details.Postalcode} {details.Ort}";
            _address[address] = address;
        }

        if (!String.IsNullOrWhiteSpace(details.EMail))
        {
            _email = SplitToDictionary(details.EMail);
        }

        if (!String.IsNullOrWhiteSpace(details.WebAdr))
        {
            _homepage = SplitToDictionary(details.WebAdr, HomepageTransform);
        }

        if (details.TrainingGround != null)
        {
            var trainingGrounds = new List<TrainingGround>();
            // Each parsed entry becomes a ground with id -1, the label as display name, the text
            // as address and no access flag; an unlabelled entry uses its text for both.
            SplitPipeFormat(details.TrainingGround, (s1, s2) => trainingGrounds.Add(new TrainingGround(-1, s1 ?? s2, s2, false)));
            TrainingGrounds = trainingGrounds;
        }

        // The first phone field wins, and the second is read only when the first is blank. The
        // message map repeats the same numbers only when that field's SMS flag is exactly "1".
        if (!String.IsNullOrWhiteSpace(details.Telefon1))
        {
            _phoneNumber = SplitToDictionary(details.Telefon1, PhoneNumberTransform);
            if (details.Telefon1Sms == "1")
            {
                _messageNumber = SplitToDictionary(details.Telefon1, MessageNumberTransform);
            }
        }
        else if (!String.IsNullOrWhiteSpace(details.Telefon2))
        {
            _phoneNumber = SplitToDictionary(details.Telefon2, PhoneNumberTransform);
            if (details.Telefon2Sms == "1")
            {
                _messageNumber = SplitToDictionary(details.Telefon2, MessageNumberTransform);
            }
        }

        if (details.Cover is {Length: > 0})
        {
            // Decoded once here; throws FormatException on invalid Base64. The factory wraps the
            // same bytes in a new MemoryStream on each call, so the image can be loaded more than
            // once.
            var data = Convert.FromBase64String(details.Cover);

            Cover = ImageSource.FromStream(() => new MemoryStream(data));
        }

        // The three switches are read only when Life is 1; otherwise all stay false.
        if (details.Life == 1)
        {
            QrIdEnabled = details.LifeF5 == 1;
            FeedbackEnabled = details.LifeF6 == 1;
            DrivingRecordsEnabled = details.LifeF7 == 1;
        }
    }

    /// <summary>
    /// Used by Default; leaves every map empty and every switch false until the initialiser fills
    /// them.
    /// </summary>
    private Customisation(string headline)
    {
        Headline = headline;
    }

    /// <summary>
    /// The nested initialisers add entries to the existing maps rather than replacing them.
    /// Facebook, Instagram and message maps stay empty, and no cover or training grounds are set.
    /// </summary>
    public static Customisation Default { get; private set; } = new Customisation(DefaultHeadline)
    {
        _address = {["Firmenstandort"] = "Musterstraße 1, 1234 Musterstadt"},
        _phoneNumber = {["Support"] = "+43 1 234 56 78"},
        _email = {["Support"] = "office@vendor.example"},
        _homepage = {["Homepage"] = "https://www.vendor.example"},
        BusinessHours = "Den technischen Support für RensaZa erreichen Sie\n\nMo-Do 08:30 - 12:00, 13:00 - 16:00\nFr 08:30 - 12:00"
    };

    public string Headline { get; }

    public string? BusinessHours { get; private set; }

    public IReadOnlyDictionary<string, string> Address => _address;

    public IReadOnlyDictionary<string, string> Email => _email;

    public IReadOnlyDictionary<string, string> Homepage => _homepage;

    public IReadOnlyDictionary<string, string> PhoneNumber => _phoneNumber;

    public IReadOnlyDictionary<string, string> Facebook => _facebook;

    public IReadOnlyDictionary<string, string> Instagram => _instagram;

    public IReadOnlyDictionary<string, string> MessageNumber => _messageNumber;

    public ImageSource? Cover { get; }

    public bool QrIdEnabled { get; }

    public bool FeedbackEnabled { get; }

    public bool DrivingRecordsEnabled { get; }

    /// <summary>
    /// After this(details) has run, each contact map is replaced only when the row's field is
    /// non-blank. Headline, business hours and cover are always taken from the row, even when the
    /// row gives null.
    /// </summary>
    public Customisation(LicenceDetails details, CustomisationDataRow row, IEnumerable<UebungsplatzDataRow>? trainingGrounds) :
        this(details)
    {
        Headline = row.Ueberschrift;
        BusinessHours = String.IsNullOrWhiteSpace(row.Öffnungszeiten) ? null : row.Öffnungszeiten;

        if (!String.IsNullOrWhiteSpace(row.FSStandortAdrOderGPS))
        {
            _address = SplitToDictionary(row.FSStandortAdrOderGPS);
        }

        if (!String.IsNullOrWhiteSpace(row.EMail))
        {
            _email = SplitToDictionary(row.EMail);
        }

        if (!String.IsNullOrWhiteSpace(row.Homepage))
        {
            _homepage = SplitToDictionary(row.Homepage, HomepageTransform);
        }

        if (!String.IsNullOrWhiteSpace(row.Anruf))
        {
            _phoneNumber = SplitToDictionary(row.Anruf, PhoneNumberTransform);
        }

        if (!String.IsNullOrWhiteSpace(row.Facebook))
        {
            _facebook = SplitToDictionary(row.Facebook);
        }

        if (!String.IsNullOrWhiteSpace(row.Instagram))
        {
            _instagram = SplitToDictionary(row.Instagram);
        }

        if (!String.IsNullOrWhiteSpace(row.SMS))
        {
            _messageNumber = SplitToDictionary(row.SMS, MessageNumberTransform);
        }

        if (trainingGrounds != null)
        {
            // Select is deferred, so the projection runs again over the passed rows each time
            // TrainingGrounds is enumerated, including inside Equals and GetHashCode.
            TrainingGrounds = trainingGrounds.Select(r =>
                                                         new TrainingGround(r._id, r.Bez, r.UebungsplatzAdrOderGPS, r.ZutrittVorhanden == 1));
        }

        Cover = row.HintergrundbildMobile;
    }

    /// <summary>
    /// Null is unequal, and the same instance is equal without further checks; otherwise every
    /// field listed below must match.
    /// </summary>
    public bool Equals(Customisation other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // The maps and training grounds compare by content; the cover is an image source and
        // compares by reference.
        return Headline == other.Headline &&
               SameEntries(Address, other.Address) &&
               BusinessHours == other.BusinessHours &&
               SameEntries(Email, other.Email) &&
               SameEntries(Homepage, other.Homepage) &&
               TrainingGrounds.Select(g => (g.Id, g.DisplayName, g.Address, g.Accessible))
                              .SequenceEqual(other.TrainingGrounds.Select(g => (g.Id, g.DisplayName, g.Address, g.Accessible))) &&
               SameEntries(PhoneNumber, other.PhoneNumber) &&
               SameEntries(Facebook, other.Facebook) &&
               SameEntries(Instagram, other.Instagram) &&
               SameEntries(MessageNumber, other.MessageNumber) &&
               Equals(Cover, other.Cover) &&
               QrIdEnabled == other.QrIdEnabled &&
               FeedbackEnabled == other.FeedbackEnabled &&
               DrivingRecordsEnabled == other.DrivingRecordsEnabled;
    }

    /// <summary>
    /// Order-independent: the counts must match, and every key of a must be found in b with the
    /// same value, e.g. {A:1,B:2} equals {B:2,A:1}.
    /// </summary>
    private static bool SameEntries(IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b) =>
        a.Count == b.Count && a.All(entry => b.TryGetValue(entry.Key, out var value) && value == entry.Value);

    /// <summary>
    /// Keeps each text unchanged.
    /// </summary>
    private static Dictionary<string, string> SplitToDictionary(string value)
    {
        return SplitToDictionary(value, (_, s) => s);
    }

    /// <summary>
    /// Stores each parsed entry under its label. A repeated label overwrites the earlier entry, so
    /// "x (Büro)|y (Büro)" keeps only y.
    /// </summary>
    private static Dictionary<string, T> SplitToDictionary<T>(string                value,
                                                              Func<string, string, T> transform)
    {
        Dictionary<string, T> dic = new();

        SplitPipeFormat(value,
                        (label, text) => dic[label] = transform(label, text));

        return dic;
    }

    /// <summary>
    /// Hands each non-blank '|'-separated entry to body as (label, text). "Text A (Büro)" yields
    /// ("Büro", "Text A"). An entry without parentheses, or with '(' at position 0, uses its whole
    /// trimmed text as both label and text. An empty label also falls back to the text.
    /// </summary>
    private static void SplitPipeFormat(string               src,
                                        Action<string, string> body)
    {
        foreach (var e in src.Split('|'))
        {
            int labelStart = e.IndexOf('(');
            int labelEnd = e.IndexOf(')');

            if (labelStart > 0 && labelEnd > 0)
            {
                string label = e.Substring(labelStart + 1, labelEnd - labelStart - 1).Trim();
                // Only what precedes '(' counts as text; anything after ')' is discarded.
                string text = e.Substring(0, labelStart).Trim();

                // Entries with blank text are dropped even when they carry a label.
                if (!String.IsNullOrWhiteSpace(text))
                {
                    body(String.IsNullOrWhiteSpace(label) ? text : label,
                         text);
                }
            }
            else
            {
                string text = e.Trim();

                if (!String.IsNullOrWhiteSpace(text))
                {
                    body(text,
                         text);
                }
            }
        }
    }

    public override bool Equals(object obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        // Requires the exact same runtime type, so an instance of a derived type never equals a
        // base instance.
        return obj.GetType() == this.GetType() && Equals((Customisation) obj);
    }

    /// <summary>
    /// Hashes the counts of the maps and training grounds rather than their entries. Equal
    /// instances have equal counts, so this stays consistent with Equals at the cost of more
    /// collisions.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            var hashCode = _address.Count;
            hashCode = (hashCode * 397) ^ _email.Count;
            hashCode = (hashCode * 397) ^ _homepage.Count;
            hashCode = (hashCode * 397) ^ _phoneNumber.Count;
            hashCode = (hashCode * 397) ^ _facebook.Count;
            hashCode = (hashCode * 397) ^ _instagram.Count;
            hashCode = (hashCode * 397) ^ _messageNumber.Count;
            hashCode = (hashCode * 397) ^ Headline.GetHashCode();
            hashCode = (hashCode * 397) ^ (BusinessHours is not null ? BusinessHours.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ TrainingGrounds.Count();
            hashCode = (hashCode * 397) ^ (Cover is not null ? Cover.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ QrIdEnabled.GetHashCode();
            hashCode = (hashCode * 397) ^ FeedbackEnabled.GetHashCode();
            hashCode = (hashCode * 397) ^ DrivingRecordsEnabled.GetHashCode();
            return hashCode;
        }
    }

    /// <summary>
    /// object.Equals handles null on either side before calling the overridden Equals.
    /// </summary>
    public static bool operator ==(Customisation? left, Customisation? right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(Customisation? left, Customisation? right)
    {
        return !Equals(left, right);
    }
}
