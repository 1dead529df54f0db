// Stand-in for the Android platform: the Java types the app touches.
namespace Java.Lang
{
    public class Object : IDisposable
    {
        public Object() { }
        public Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { }
        /// <summary>
        /// Does nothing here; in .NET for Android, Dispose releases the Java object's reference.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) => AbsolutePath = path;
        public string AbsolutePath { get; }
    }
}

namespace Java.Util
{
    public enum CalendarField { Year = 1, Month = 2, Date = 5, HourOfDay = 11, Minute = 12, Second = 13, Millisecond = 14 }

    public class TimeZone : Java.Lang.Object
    {
        private TimeZone(TimeZoneInfo info) => Info = info;
        internal TimeZoneInfo Info { get; }
        public static TimeZone Default => new(TimeZoneInfo.Local);
    }

    public class Calendar : Java.Lang.Object
    {
        private readonly TimeZoneInfo _zone;
        private DateTime _local;

        private Calendar(TimeZone zone)
        {
            _zone = zone.Info;
            _local = TimeZoneInfo.ConvertTime(DateTime.UtcNow, _zone);
        }

        /// <summary>
        /// Setting the month below clamps a day past that month's end, where Java's lenient
        /// Calendar rolls it into the next month.
        /// </summary>
        public static Calendar GetInstance(TimeZone zone) => new(zone);

        /// <summary>Months count from 0 as in Java.</summary>
        public void Set(CalendarField field, int value) => _local = field switch
        {
            CalendarField.Year => _local.AddYears(value - _local.Year),
            CalendarField.Month => _local.AddMonths(value + 1 - _local.Month),
            CalendarField.Date => _local.AddDays(value - _local.Day),
            CalendarField.HourOfDay => _local.AddHours(value - _local.Hour),
            CalendarField.Minute => _local.AddMinutes(value - _local.Minute),
            CalendarField.Second => _local.AddSeconds(value - _local.Second),
            CalendarField.Millisecond => _local.AddTicks((value - _local.Millisecond) * TimeSpan.TicksPerMillisecond - _local.Ticks % TimeSpan.TicksPerMillisecond),
            _ => throw new ArgumentOutOfRangeException(nameof(field))
        };

        public long TimeInMillis =>
            new DateTimeOffset(DateTime.SpecifyKind(_local, DateTimeKind.Unspecified), _zone.GetUtcOffset(_local)).ToUnixTimeMilliseconds();
    }
}
