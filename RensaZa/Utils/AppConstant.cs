using Java.Util;

namespace RensaZa.Utils;

public static class AppConstant
{
	public static long GetDateTimeMS(int year, int month, int day, int hr, int min)
	{
		Calendar c = Calendar.GetInstance(Java.Util.TimeZone.Default);
		c.Set(CalendarField.Date, day);
		c.Set(CalendarField.HourOfDay, hr);
		c.Set(CalendarField.Minute, min);
		// Java Calendar months start at 0, so month 3 is stored as 2.
		c.Set(CalendarField.Month, month - 1);
		c.Set(CalendarField.Year, year);
		// The instance starts at the current time, so its seconds are cleared as well.
		c.Set(CalendarField.Second, 0);
		c.Set(CalendarField.Millisecond, 0);

		return c.TimeInMillis;
	}
}
