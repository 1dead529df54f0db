/*
 * Holds one driving-record entry as bindable properties: route name, licence plate, date and time,
 * track, road condition, weather, two signature streams, a Distance and a thousand-group number. A
 * record is either created empty, with defaults produced per instance, or filled from a
 * FahrtenprotokollDataRow column by column. Copy duplicates a record, sharing the track and
 * signature objects but giving it its own Distance. Equals then compares the plain values, those
 * shared references and the distance values, so a fresh copy equals its source. TimeOfDay and
 * DateOfDay edit one half of Date each.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using RensaZa.Utils.Tracking;
using RensaZa.Utils.Validation;
using RensaZa.Views;

namespace RensaZa.Model;

public class DrivingRecord : BindableObject
{
    /// <summary>
    /// Leaves every property at its default: Id from the clock ticks, Date as the current time, an
    /// empty Distance and empty texts.
    /// </summary>
    public DrivingRecord()
    {
    }

    public DrivingRecord(FahrtenprotokollDataRow row)
    {
        Id = row._id;
        TrackName = row.Fahrstrecke ?? string.Empty;
        LicencePlate = row.Kennzeichen ?? string.Empty;
        // Takes the day from Datum and the time from the separate Tageszeit column; a Datum at
        // midnight plus a Tageszeit of 14:30 gives that day at 14:30.
        Date = row.Datum.Date + row.TimeOfDay.TimeOfDay;
        Track = Track.FromBytes(row.Track);
        // The numeric ids are cast straight to the enums without checking that they are defined
        // values.
        RoadCondition = (RoadCondition)row.StrassenzustandId;
        Weather = (Weather)row.WitterungId;
        // The as casts leave a signature null when its column holds no MemoryStream.
        SignatureCompanion = row["UnterschriftBegleiter|MemoryStream"] as MemoryStream;
        SignatureCandidate = row["UnterschriftBewerber|MemoryStream"] as MemoryStream;
        // The Distance constructor throws ArgumentException when KmVon is greater than KmBis.
        Distance = new Distance(row.AlreadyDrivenDistance, row.TotalDrivenDistance);
        ThousandGroup = row.ThousandGroup;
    }
    
    public int? ThousandGroup
    {
        get => GetValue(ThousandGroupProperty) as int?;
        set => SetValue(ThousandGroupProperty, value);
    }
    
    public long Id
    {
        // The unboxing cast holds because IdProperty is typed long and its default creator yields
        // a long.
        get => (long)GetValue(IdProperty);
        set => SetValue(IdProperty, value);
    }

    /// <summary>
    /// The pattern needs at least three non-whitespace characters, with whitespace allowed between
    /// them, and the length is capped at 254.
    /// </summary>
    [Required(AllowEmptyStrings = false, ErrorMessage = "Bitte Fahrstrecke angeben")]
    [StringLength(254, ErrorMessage = "Bitte Fahrstrecke kürzen (max. 254 Zeichen)")]
    [RegularExpression(@"^(\s*\S){3,}\s*", ErrorMessage = "Bitte Fahrstrecke genauer beschreiben (min. 3 Zeichen)")]
    [Contains(Value = "Unbekannt", Invert = true, ErrorMessage = "Bitte 'Unbekannt' ersetzen")]
    public string TrackName
    {
        get => (string)GetValue(TrackNameProperty);
        set => SetValue(TrackNameProperty, value);
    }

    /// <summary>
    /// The pattern needs at least four non-whitespace characters.
    /// </summary>
    [Required(AllowEmptyStrings = false, ErrorMessage = "Bitte Kennzeichen angegeben")]
    [RegularExpression(@"^(\s*\S){4,}\s*", ErrorMessage = "Bitte Kennzeichen angeben (min. 4 Zeichen)")]
    public string LicencePlate
    {
        get => (string)GetValue(LicencePlateProperty);
        set => SetValue(LicencePlateProperty, value);
    }

    [Date(DateValidation = DateValidation.PastOrNow, ErrorMessage = "Bitte ein Datum und Zeit in der Vergangenheit wählen")]
    public DateTime Date
    {
        get => (DateTime)GetValue(DateProperty);
        set => SetValue(DateProperty, value);
    }

    public Track Track
    {
        get => (Track)GetValue(TrackProperty);
        set => SetValue(TrackProperty, value);
    }

    [Required(ErrorMessage = "Bitte den Straßenzustand angeben")]
    public RoadCondition? RoadCondition
    {
        get => (RoadCondition?)GetValue(RoadConditionProperty);
        set => SetValue(RoadConditionProperty, value);
    }
    
    [Required(ErrorMessage = "Bitte die Witterung angeben")]
    public Weather? Weather
    {
        get => (Weather?)GetValue(WeatherProperty);
        set => SetValue(WeatherProperty, value);
    }

    [Required(ErrorMessage = "Bitte unterschreiben")]
    public MemoryStream SignatureCompanion
    {
        get => (MemoryStream)GetValue(SignatureCompanionProperty);
        set => SetValue(SignatureCompanionProperty, value);
    }

    [Required(ErrorMessage = "Bitte unterschreiben")]
    public MemoryStream SignatureCandidate
    {
        get => (MemoryStream)GetValue(SignatureCandidateProperty);
        set => SetValue(SignatureCandidateProperty, value);
    }

    public Distance Distance
    {
        get => (Distance)GetValue(DistanceProperty);
        set => SetValue(DistanceProperty, value);
    }
    
    /// <summary>
    /// Derived from Date with no bindable property of its own; setting 08:15 on a value at 14:30
    /// keeps the day and moves the time to 08:15.
    /// </summary>
    public TimeSpan TimeOfDay
    {
        get => Date.TimeOfDay;
        set => Date = Date.Date + value;
    }
    
    /// <summary>
    /// Replaces only the day and keeps the time of day.
    /// </summary>
    public DateTime DateOfDay
    {
        get => Date.Date;
        set => Date = value.Date + Date.TimeOfDay;
    }

    /// <summary>
    /// Track and both signature streams are the same objects as in the original, while
    /// Distance.Copy builds a new Distance without ChangeStrategy.
    /// </summary>
    public DrivingRecord Copy()
    {
        return new DrivingRecord()
        {
            Id = Id,
            TrackName = TrackName,
            LicencePlate = LicencePlate,
            Date = Date,
            Track = Track,
            RoadCondition = RoadCondition,
            Weather = Weather,
            SignatureCompanion = SignatureCompanion,
            SignatureCandidate = SignatureCandidate,
            Distance = Distance.Copy(),
            ThousandGroup = ThousandGroup
        };
    }

    /// <summary>
    /// Track and signatures compare by reference and Distance by its three values, so a record
    /// equals its Copy until one of them changes.
    /// </summary>
    public override bool Equals(object other)
    {
        if (other is not DrivingRecord record)
            return false;
        if (ReferenceEquals(this, other))
            return true;

        return Id == record.Id && 
               TrackName == record.TrackName && 
               LicencePlate == record.LicencePlate && 
               Date.Equals(record.Date) && 
               ReferenceEquals(Track, record.Track) && 
               RoadCondition == record.RoadCondition && 
               Weather == record.Weather && 
               ReferenceEquals(SignatureCompanion, record.SignatureCompanion) && 
               ReferenceEquals(SignatureCandidate, record.SignatureCandidate) &&
               Distance.Equals(record.Distance);
    }

    /// <summary>
    /// Identity hash, unaffected by later edits to the properties.
    /// </summary>
    public override int GetHashCode()
    {
        return RuntimeHelpers.GetHashCode(this);
    }

    #region Properties
    
    /// <summary>
    /// The creator runs per instance when no Id has been set, so a new record gets the current tick
    /// count as its Id.
    /// </summary>
    public static readonly BindableProperty IdProperty = BindableProperty.Create(nameof(Id), typeof(long), typeof(DrivingRecord),
        defaultValueCreator: _ => DateTime.Now.Ticks);

    public static readonly BindableProperty TrackNameProperty = BindableProperty.Create(nameof(TrackName), typeof(string), typeof(DrivingRecord), defaultValue: string.Empty);

    public static readonly BindableProperty LicencePlateProperty = BindableProperty.Create(nameof(LicencePlate), typeof(string), typeof(DrivingRecord), defaultValue: string.Empty);
    
    /// <summary>
    /// A Date change also raises a notification for TimeOfDay, since that property reads from Date.
    /// </summary>
    public static readonly BindableProperty DateProperty = BindableProperty.Create(nameof(Date), typeof(DateTime), typeof(DrivingRecord),
        propertyChanged: (bindable, _, _) => ((DrivingRecord)bindable).OnPropertyChanged(nameof(TimeOfDay)),
        defaultValueCreator: _ => DateTime.Now);
    
    public static readonly BindableProperty TrackProperty = BindableProperty.Create(nameof(Track), typeof(Track), typeof(DrivingRecord));
    
    public static readonly BindableProperty RoadConditionProperty = BindableProperty.Create(nameof(RoadCondition), typeof(RoadCondition?), typeof(DrivingRecord));
    
    public static readonly BindableProperty WeatherProperty = BindableProperty.Create(nameof(Weather), typeof(Weather?), typeof(DrivingRecord));
    
    public static readonly BindableProperty SignatureCompanionProperty = BindableProperty.Create(nameof(SignatureCompanion), typeof(MemoryStream), typeof(DrivingRecord));

    public static readonly BindableProperty SignatureCandidateProperty = BindableProperty.Create(nameof(SignatureCandidate), typeof(MemoryStream), typeof(DrivingRecord));
    
    /// <summary>
    /// Using a creator gives each record its own empty Distance instead of one default instance
    /// shared by all records.
    /// </summary>
    public static readonly BindableProperty DistanceProperty = BindableProperty.Create(nameof(Distance), typeof(Distance), typeof(DrivingRecord), defaultValueCreator: _ => new Distance());

    public static readonly BindableProperty ThousandGroupProperty = BindableProperty.Create(nameof(ThousandGroup), typeof(int?), typeof(DrivingRecord), defaultValueCreator: _ => null);
    
    /// <summary>
    /// Icons for the road-condition and weather choices; the dry-road and sunny-weather icons use
    /// identical arguments.
    /// </summary>
    public static readonly Icon RoadConditionDryIcon = new("sun", "sun_tinted", Colors.DarkGray, Color.FromArgb("#ffd900")); 
    public static readonly Icon RoadConditionWetIcon = new("rain", "rain_tinted", Colors.DarkGray, Color.FromArgb("#80deea")); 
    public static readonly Icon RoadConditionSnowyIcon = new("snow", "snow_tinted", Colors.DarkGray, Color.FromArgb("#0094ff"));
    public static readonly Icon WeatherSunnyIcon = new("sun", "sun_tinted", Colors.DarkGray, Color.FromArgb("#ffd900")); 
    public static readonly Icon WeatherCloudyIcon = new("cloudy", "cloudy_tinted", Colors.DarkGray, Color.FromArgb("#0094ff")); 
    public static readonly Icon WeatherRainyIcon = new("rainy", "rainy_tinted", Colors.DarkGray, Colors.Black);
    
    #endregion
}
