/*
 * Static extension helpers that turn values into SQL literal text, convert dates to day counts and
 * short German-style strings, test strings for prefixes and substrings, compare byte data, and map
 * geolocation and gesture data. The nested enumerator classes back GroupTo. One source enumerator
 * is shared by the outer enumerator and by each group it hands out, so groups must be read in
 * order and to their end. Sql is the central literal builder, and SQLD, SQLDateTime and
 * ToHexString feed or extend it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using RensaZa.Utils.Tracking;
using GeolocatorPlugin.Abstractions;

using Microsoft.Maui.Graphics;
using Microsoft.Data.Sqlite;
using MR.Gestures;
using Location = Microsoft.Maui.Devices.Sensors.Location;
using Math = System.Math;

namespace RensaZa.Utils
{
    public static class Tools
    {
        /// <summary>
        /// Two-letter German weekday abbreviations returned by DayOfWeekGerman, Monday first.
        /// </summary>
        private const string Mo = "Mo";
        private const string Di = "Di";
        private const string Mi = "Mi";
        private const string Do = "Do";
        private const string Fr = "Fr";
        private const string Sa = "Sa";
        private const string So = "So";

        /// <summary>
        /// Wraps an existing enumerator as an enumerable; every GetEnumerator call returns the same
        /// instance, so the sequence can be walked only once and a second pass does not restart it.
        /// </summary>
        public class EnumeratorEnumerable<T> : IEnumerable<T>
        {
            private readonly IEnumerator<T> _enumerator;

            public EnumeratorEnumerable(IEnumerator<T> enumerator)
            {
                _enumerator = enumerator;
            }

            public IEnumerator<T> GetEnumerator()
            {
                return _enumerator;
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        /// <summary>
        /// Outer enumerator of GroupTo: each group is a GroupEnumerator over the same source
        /// enumerator, and MoveNext advances the source by one element so the next group starts
        /// just after the last element the previous group read. Example with size 2 over 1,2,3: the
        /// groups yield 1,2 and then 3, and the next MoveNext returns false.
        /// </summary>
        public class GroupToEnumerator<T> : IEnumerator<IEnumerable<T>>
        {
            private readonly int _size;
            private readonly IEnumerator<T> _src;

            public GroupToEnumerator(int size, IEnumerable<T> src)
            {
                _size = size;
                _src = src.GetEnumerator();
                // This initial group is replaced on the first MoveNext, which first advances the
                // source to its first element.
                Current = GetNextGroup();
            }

            public bool MoveNext()
            {
                // An exhausted source ends the grouping, so no empty trailing group is produced.
                if (!_src.MoveNext()) return false;
                Current = GetNextGroup();
                return true;
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }

            public IEnumerable<T> Current { get; private set; }
            object System.Collections.IEnumerator.Current => Current;

            /// <summary>
            /// Disposing the grouping disposes the shared source that every group reads from.
            /// </summary>
            public void Dispose()
            {
                _src.Dispose();
            }

            private IEnumerable<T> GetNextGroup()
            {
                return new EnumeratorEnumerable<T>(new GroupEnumerator<T>(_size, _src));
            }
        }

        /// <summary>
        /// Yields at most _size elements from the shared source; it does not own the source, so its
        /// Dispose leaves it open.
        /// </summary>
        public class GroupEnumerator<T> : IEnumerator<T>
        {
            private readonly int _size;
            private readonly IEnumerator<T> _src;
            private T _current;
            private int _index;

            /// <summary>
            /// Starts from whatever the shared source currently points at, so the group continues
            /// where the previous one stopped: that element is the group's first.
            /// </summary>
            public GroupEnumerator(int size, IEnumerator<T> src)
            {
                _size = size;
                _src = src;
                _current = src.Current;
            }

            public bool MoveNext()
            {
                // _index counts calls: the first call takes the element the source already points
                // at, later calls advance it, and the call after the _size-th returns false
                // without advancing, leaving the source on the group's last element.
                if (_index++ >= _size) return false;
                if (_index > 1 && !_src.MoveNext()) return false;
                _current = _src.Current;
                return true;
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }

            public object Current => _current;

            /// <summary>
            /// The typed Current throws for a null element, while the untyped Current returns it.
            /// </summary>
            T IEnumerator<T>.Current => _current != null ? _current : throw new InvalidOperationException();

            public void Dispose()
            {
            }
        }

        public static GeoPoint ToGeoPoint(this Location loc)
        {
            return new GeoPoint(loc.Latitude, loc.Longitude);
        }

        /// <summary>
        /// Counts whole days since DateTime.MinValue, so MinValue gives 0 and the following day 1;
        /// the time of day is dropped, and DatumIdZuDatum or DatumIdZuTag turn the ID back into
        /// midnight of that day.
        /// </summary>
        public static long DatumZuDatumID(this DateTime Tag)
        {
            return (Tag - DateTime.MinValue).Days;
        }

        /// <summary>
        /// Returns the name of the calling member, supplied through the CallerMemberName attribute
        /// when no argument is passed.
        /// </summary>
        public static string CallerMemberName([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            return propertyName;
        }


        public static DateTime DatumIdZuDatum(int DatumID)
        {
            return DateTime.MinValue.AddDays(DatumID);
        }

        public static DateTime DatumIdZuTag(long DatumID)
        {
            return DateTime.MinValue.AddDays(DatumID);
        }

        /// <summary>
        /// Two null arrays count as equal; one null array never equals another array; otherwise
        /// lengths and every byte must match pairwise.
        /// </summary>
        public static bool ByteArrayCompare(byte[] a1, byte[] a2)
        {
            if (a1 == null && a2 == null)
                return true;
            if (a1 == null || a2 == null)
                return false;
            if (a1.Length != a2.Length)
                return false;
            for (var i = 0; i < a1.Length; i++)
                if (a1[i] != a2[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Ergebnis erfüllt ggf. nicht DateTimeOffset!
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static string SQLDateTime(this DateTime dt)
        {
            // Seconds precision with no offset or Kind, so fractions of a second and the time zone
            // are lost. The invariant culture keeps the Gregorian year and the ':' separator.
            return "'" + dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
        }

        /// <summary>
        /// True only for boxed built-in numeric types; bool, char and numeric strings give false.
        /// </summary>
        public static bool IsNumber(this object value)
        {
            return value is sbyte
                   || value is byte
                   || value is short
                   || value is ushort
                   || value is int
                   || value is uint
                   || value is long
                   || value is ulong
                   || value is float
                   || value is double
                   || value is decimal;
        }

        /// <summary>
        /// Renders a value as SQL literal text for concatenation. Example: O'Neil becomes
        /// 'O''Neil'; an empty string, null and DBNull all become null; true becomes 1.
        /// </summary>
        public static string Sql(this object input)
        {
            if (input == null       ||
                input == DBNull.Value)
                return "null";
            if (input is string s)
                return !string.IsNullOrEmpty(s) ? "'" + s.Replace("'", "''") + "'" : "null";
            if (input is bool b)
                return b ? "1" : "0";

            // decimal, double and float use the invariant culture so the separator is always a
            // dot, e.g. 1.5 stays 1.5 under a German culture; integer types use their own
            // ToString.
            if (IsNumber(input))
                if (input is decimal c) return c.ToString(CultureInfo.InvariantCulture);
                else if (input is double d) return d.ToString(CultureInfo.InvariantCulture);
                else if (input is float f) return f.ToString(CultureInfo.InvariantCulture);
                else return input.ToString();
            // DateTime becomes a quoted seconds-precision string and binary data a 0x-prefixed hex
            // literal; any other type falls back to ToString without quotes.
            if (input is DateTime dt) return SQLDateTime(dt);
            if (input is byte[] inputBytes) return "0x" + ToHexString(inputBytes);
			if(input is MemoryStream ms) return "0x" + ToHexString(ms.ToArray());
            return input.ToString();
        }

        /// <summary>
        /// Two lowercase hex digits per byte, e.g. bytes 0x0A and 0xFF give 0aff; an empty array
        /// gives an empty string.
        /// </summary>
        public static string ToHexString(this byte[] ba)
        {
            var hex = new StringBuilder(ba.Length * 2);
            foreach (var b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }


        /// <summary>
        /// Wie Sql, endet aber mit Komma
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string SQLD(this object input)
        {
            return input.Sql() + ",";
        }

        /// <summary>
        /// Removes an existing key first so Add does not throw on a duplicate key.
        /// </summary>
        public static void AddOrOverwrite<TKey, TValue>(this IDictionary<TKey, TValue> dic, TKey key, TValue value)
        {
            if (dic.ContainsKey(key))
                dic.Remove(key);
            dic.Add(key, value);
        }

        /// <summary>
        /// Any DayOfWeek value outside the seven named ones yields an empty string.
        /// </summary>
        public static string DayOfWeekGerman(this DateTime d)
        {
            switch(d.DayOfWeek)
            {
                case DayOfWeek.Monday: return Mo;
                case DayOfWeek.Tuesday: return Di;
                case DayOfWeek.Wednesday: return Mi;
                case DayOfWeek.Thursday: return Do;
                case DayOfWeek.Friday: return Fr;
                case DayOfWeek.Saturday: return Sa;
                case DayOfWeek.Sunday: return So;
                default: return "";
            }
        }

        public static string HHmm(this DateTime d)
        {
            // Adding 100 and dropping the first digit zero-pads: hour 7 gives 107 and then 07. dd
            // and MM use the same approach.
            return (100 + d.Hour).ToString().Substring(1) + ":" + (100 + d.Minute).ToString().Substring(1);
        }

        /// <summary>
        /// Formatiert Tag mit zwei Ziffern
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public static string dd(this DateTime d)
        {
            return (100 + d.Day).ToString().Substring(1);
        }

        /// <summary>
        /// Formatiert Monat mit zwei Ziffern
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public static string MM(this DateTime d)
        {
            return (100 + d.Month).ToString().Substring(1);
        }

        /// <summary>
        /// Liefert sicher Wahr, wenn mindestens einer in values in s vorkommt
        /// </summary>
        /// <param name="s"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public static bool ContainsAny(this string s, params string[] values)
        {
            // With no values this returns false; string.Contains(string) compares ordinally.
            return values.Any(s.Contains);
        }

        /// <summary>
        /// Liefert sicher Wahr, wenn alle values in s vorkommen
        /// </summary>
        /// <param name="s"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public static bool ContainsAll(this string s, params string[] values)
        {
            // With no values this returns true, because All is true for an empty sequence.
            return values.All(s.Contains);
        }

        /// <summary>
        /// Liefert sicher Wahr, wenn s mit mindestens einer Zeichenkette in values beginnt
        /// </summary>
        /// <param name="s"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public static bool StartsWithAny(this string s, params string[] values)
        {
            return values.Any(s.StartsWith);
        }

        /// <summary>
        /// Liefert sicher Wahr, wenn s mit allen Zeichenketten in values beginnt
        /// </summary>
        /// <param name="s"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public static bool StartsWithAll(this string s, params string[] values)
        {
            // Holds only when every value is a prefix of s, e.g. s abc with values a and ab.
            return values.All(s.StartsWith);
        }

        /// <summary>
        /// Adds the parameter only when the collection is a SqliteParameterCollection; for any
        /// other collection the call does nothing.
        /// </summary>
        public static void AddWithValue(this IDataParameterCollection parameters, string parameterName, object value)
        {
            if (parameters is SqliteParameterCollection sqliteParameterCollection)
                sqliteParameterCollection.AddWithValue(parameterName, value);
        }

        /// <summary>
        /// Gibt Gestendirektion zurück, hier nur vier Richtungen
        /// Swipe-Richtung hat Vorrang, sonst zählt die Pan-Distanz
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static Direction NorsavanDirection(this SwipeEventArgs e)
        {
            // A nonzero swipe Direction is returned as is; otherwise the larger pan distance
            // decides. Equal magnitudes go to the vertical branch, so zero movement yields Down.
            if (e.Direction != 0)
                return e.Direction;
            if (Math.Abs(e.TotalDistance.X) > Math.Abs(e.TotalDistance.Y))
                if (e.TotalDistance.X < 0) return Direction.Left;
                else return Direction.Right;
            else
                if (e.TotalDistance.Y < 0) return Direction.Up;
            else return Direction.Down;
        }

        /// <summary>
        /// Splits source into consecutive chunks of size. The chunks are lazy views over one shared
        /// enumerator, so each must be enumerated fully and in order before the next one, and the
        /// result can be enumerated only once.
        /// </summary>
        public static IEnumerable<IEnumerable<TSource>> GroupTo<TSource>(this IEnumerable<TSource> source, int size)
        {
            return new EnumeratorEnumerable<IEnumerable<TSource>>(new GroupToEnumerator<TSource>(size, source));
        }


        /// <summary>
        /// Entfernt Http(s) am Anfang
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string RemHttp(this string input)
        {
            if (input.StartsWith("http://"))
                return input.Substring(7);
            if (input.StartsWith("https://"))
                return input.Substring(8);
            return input;
        }

        /// <summary>
        /// True, wenn Http oder Https am Anfang
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static bool HasHttp(this string input)
        {
            return input.StartsWith("http://") || input.StartsWith("https://");
        }

        /// <summary>
        /// Https am Anfang vorsehen
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string AddHttps(this string input)
        {
            return "https://" + input;
        }
        
        /// <summary>
        /// Http am Anfang vorsehen
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string AddHttp(this string input)
        {
            return "http://" + input;
        }


        /// <summary>
        /// Prüft, ob der Punkt im Darstellungsbereich liegt, Toleranz über Divisor
        /// </summary>
        /// <param name="size"></param>
        /// <param name="p"></param>
        /// <param name="toleranceDivisor"></param>
        /// <returns></returns>
        public static bool Contains(this Size size, Point p, double toleranceDivisor = 1)
        {
            // The lower bound is Width minus Width/divisor and the upper bound is Width/divisor.
            // Divisor 1 gives 0 to Width. For width 100, divisor 0.5 accepts X from -100 to 200,
            // while divisor 2 leaves only X = 50.
            return p.X >= size.Width / -toleranceDivisor + size.Width 
                   && p.Y >= size.Height / -toleranceDivisor + size.Height 
                   && p.X <= size.Width / toleranceDivisor
                   && p.Y <= size.Height / toleranceDivisor;
        }

        /// <summary>
        /// Only latitude, longitude, accuracy, altitude and timestamp are copied.
        /// </summary>
        public static Location ToLocation(this Position position)
        {
            return new Location(position.Latitude, position.Longitude)
            {
                Accuracy = position.Accuracy,
                Altitude = position.Altitude,
                Timestamp = position.Timestamp,
            };
        }

        public static double Clamp(double value, double min, double max)
        {
            // If min exceeds max, max is returned.
            return Math.Min(Math.Max(value, min), max);
        }

        public static int Mod(int a, int b)
        {
            // For positive b the result lies in 0 to b-1, unlike %: Mod(-1, 3) is (-1 + 3) % 3 =
            // 2. A b of 0 throws DivideByZeroException.
            return ((a % b) + b) % b;
        }

        
        public static bool MemoryStreamEqual(MemoryStream ms1, MemoryStream ms2)
        { // packt Bytearrays und MemoryStream aus und vergleicht
            // A null stream on either side counts as unequal, even when both are null, unlike
            // ByteArrayCompare.
            if(ms1 == null || ms2 == null)
                return false;
            if(ms1.Length != ms2.Length)
                return false;
            // Both streams are left positioned at 0; ToArray copies the whole content regardless
            // of position.
            ms1.Position = 0;
            ms2.Position = 0;
            var ar1 = ms1.ToArray();
            var ar2 = ms2.ToArray();
            return ar1.SequenceEqual(ar2);
        }
    }
}
