/*
 * Holds one driving log entry with read-only values, built from explicit values or from either of
 * two source types. It exposes icons for road condition and weather, a group color, and a comparer
 * that orders entries by date.
 */
using RensaZa.Views;
using Microsoft.Maui.Controls;

namespace RensaZa.Model;

public class SimpleDrivingRecord
{
    public static IComparer<SimpleDrivingRecord> DateComparer { get; } = new DateRelationalComparer();

    public SimpleDrivingRecord(
        long id,
        string trackName,
        string licencePlate,
        DateTime date,
        RoadCondition roadCondition,
        Weather weather,
        int distance,
        int? thousandGroup,
        ImageSource signatureCompanion,
        ImageSource signatureCandidate)
    {
        Id = id;

        TrackName = trackName;
        LicencePlate = licencePlate;

        Date = date;

        RoadCondition = roadCondition;
        Weather = weather;

        Distance = distance;
        ThousandGroup = thousandGroup;

        SignatureCompanion = signatureCompanion;
        SignatureCandidate = signatureCandidate;
    }

    /// <summary>
    /// Null track name and plate become empty strings, the date is the date part of Datum plus the
    /// time of day of TimeOfDay, and the stored ids are cast to the enums.
    /// </summary>
    public SimpleDrivingRecord(FahrtenprotokollDataRow row) : this(
        row._id,
        row.Fahrstrecke ?? string.Empty,
        row.Kennzeichen ?? string.Empty,
        row.Datum.Date + row.TimeOfDay.TimeOfDay,
        (RoadCondition)row.StrassenzustandId,
        (Weather) row.WitterungId,
        row.Distance,
        row.ThousandGroup,
        row.UnterschriftBegleiter,
        row.UnterschriftBewerber)
    {
    }

    /// <summary>
    /// Road condition, weather and distance are required and throw ArgumentNullException when
    /// missing. Signature bytes are copied into a new stream on each image load, and the factory
    /// returns null when there is no signature.
    /// </summary>
    public SimpleDrivingRecord(DrivingRecord record) : this(
        record.Id,
        record.TrackName,
        record.LicencePlate,
        record.Date,
        record.RoadCondition ?? throw new ArgumentNullException(nameof(record.RoadCondition)),
        record.Weather ?? throw new ArgumentNullException(nameof(record.Weather)),
        record.Distance.Value ?? throw new ArgumentNullException(nameof(record.Distance)),
        record.ThousandGroup,
        ImageSource.FromStream(() => record.SignatureCompanion is not null ? new MemoryStream(record.SignatureCompanion.ToArray()) : null),
        ImageSource.FromStream(() => record.SignatureCandidate is not null ? new MemoryStream(record.SignatureCandidate.ToArray()) : null))
    {
    }

    public long Id { get; }

    public string TrackName { get; }
    public string LicencePlate { get; }

    public DateTime Date { get; }

    public RoadCondition RoadCondition { get; }
    public Weather Weather { get; }

    public int Distance { get; }
    public int? ThousandGroup { get; }
    public ImageSource SignatureCompanion { get; set; }

    public ImageSource SignatureCandidate { get; set; }

    /// <summary>
    /// Only a positive group id gets a color; null, zero or negative give null.
    /// </summary>
    public ThousandGroupColor ThousandGroupColor =>
        ThousandGroup > 0 ? RensaZa.Model.ThousandGroup.GetGroupColor(ThousandGroup.Value) : null;

    /// <summary>
    /// Values other than the three listed throw when the icon is read.
    /// </summary>
    public Icon RoadConditionIcon => RoadCondition switch
    {
        RoadCondition.Dry => DrivingRecord.RoadConditionDryIcon,
        RoadCondition.Wet => DrivingRecord.RoadConditionWetIcon,
        RoadCondition.Snowy => DrivingRecord.RoadConditionSnowyIcon,
        _ => throw new ArgumentOutOfRangeException()
    };

    public Icon WeatherIcon => Weather switch
    {
        Weather.Sunny => DrivingRecord.WeatherSunnyIcon,
        Weather.Cloudy => DrivingRecord.WeatherCloudyIcon,
        Weather.Rainy => DrivingRecord.WeatherRainyIcon,
        _ => throw new ArgumentOutOfRangeException()
    };

    private sealed class DateRelationalComparer : IComparer<SimpleDrivingRecord>
    {
        /// <summary>
        /// Orders by Date; null sorts before any entry, and the same reference compares equal.
        /// </summary>
        public int Compare(SimpleDrivingRecord x, SimpleDrivingRecord y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (ReferenceEquals(null, y))
            {
                return 1;
            }

            if (ReferenceEquals(null, x))
            {
                return -1;
            }

            return x.Date.CompareTo(y.Date);
        }
    }
}
