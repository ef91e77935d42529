/*
 * Conversion extensions that map null and DBNull.Value, as found in database fields, to a default
 * (empty string, zero, MinValue, Guid.Empty, false, empty array) or to null for the nullable
 * variants, then convert the remaining value with Convert or a parse. Alongside them sit helpers
 * for cancelling a CancellationTokenSource, shuffling a sequence, bulk adding to or emptying
 * concurrent collections, and trimming or building Uri values. The methods are independent and
 * share no state.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace Brabefen.ContentAnalysis.Utility
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Convert.ToString formats numbers and dates with the current culture.
        /// </summary>
        public static string ConvertToString(this object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            if (value == DBNull.Value)
            {
                return string.Empty;
            }

            return Convert.ToString(value);
        }

        public static string ConvertToNullableString(this object value)
        {
            if (value == null)
            {
                return null;
            }

            if (value == DBNull.Value)
            {
                return null;
            }

            return Convert.ToString(value);
        }

        public static int ConvertToInt32(this object value)
        {
            if (value == null)
            {
                return 0;
            }

            if (value == DBNull.Value)
            {
                return 0;
            }

            // Non-numeric strings throw FormatException here; a double is rounded to the nearest
            // even integer, so 2.5 gives 2 and 3.5 gives 4.
            return Convert.ToInt32(value);
        }

        public static int? ConvertToNullableInt32(this object value)
        {
            if (value == null)
            {
                return null;
            }

            if (value == DBNull.Value)
            {
                return null;
            }

            return Convert.ToInt32(value);
        }

        public static Int16 ConvertToInt16(this object value)
        {
            if (value == null)
            {
                return 0;
            }

            if (value == DBNull.Value)
            {
                return 0;
            }

            return Convert.ToInt16(value);
        }

        public static Int64 ConvertToInt64(this object value)
        {
            if (value == null)
            {
                return 0;
            }

            if (value == DBNull.Value)
            {
                return 0;
            }

            return Convert.ToInt64(value);
        }

        public static DateTime? ConvertToNullableDateTime(this object value)
        {
            if (value == null)
            {
                return null;
            }

            if (value == DBNull.Value)
            {
                return null;
            }

            DateTime tempDateTimeValue;

            // The text form is only checked here; the result below comes from converting the
            // original value, so an unparsable string gives null instead of an exception.
            if (!DateTime.TryParse(ConvertToString(value), out tempDateTimeValue))
            {
                return null;
            }
            return Convert.ToDateTime(value);
        }

        public static DateTime? ConvertToNullableUtcDateTime(this object value)
        {
            if (value == null)
            {
                return null;
            }

            if (value == DBNull.Value)
            {
                return null;
            }

            DateTime tempDateTimeValue;

            if (!DateTime.TryParse(ConvertToString(value), out tempDateTimeValue))
            {
                return null;
            }

            // SpecifyKind relabels the value as UTC without shifting it: a parsed 10:00 stays
            // 10:00.
            return DateTime.SpecifyKind(Convert.ToDateTime(value), DateTimeKind.Utc);
        }

        public static DateTime ConvertToDateTime(this object value)
        {
            if (value == null)
            {
                return DateTime.MinValue;
            }

            if (value == DBNull.Value)
            {
                return DateTime.MinValue;
            }

            DateTime tempDateTimeValue;

            if (!DateTime.TryParse(ConvertToString(value), out tempDateTimeValue))
            {
                // Null, DBNull and unparsable text all collapse to DateTime.MinValue, so callers
                // cannot tell them apart.
                return DateTime.MinValue;
            }
            return Convert.ToDateTime(value);
        }

        public static DateTime RemoveMilliseconds(this DateTime value)
        {
            // Only whole milliseconds are removed; finer ticks stay, so 12:00:00.1234567 becomes
            // 12:00:00.0004567.
            return value.Subtract(new TimeSpan(0, 0, 0, 0, value.TimeOfDay.Milliseconds));
        }

        public static string ConvertToDateTimeFormat(this object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            if (value == DBNull.Value)
            {
                return string.Empty;
            }

            // For a DateTime, "f" is the current culture's long date with short time; other values
            // use their own handling of that format string.
            return string.Format("{0:f}", value);
        }

        public static bool ConvertToBoolean(this object value)
        {
            if (value == null)
            {
                return false;
            }

            if (value == DBNull.Value)
            {
                return false;
            }

            bool tempBooleanValue;

            // Boolean.TryParse accepts only "true" or "false" in any case, with surrounding white
            // space, so 1, "1" or "yes" all give false.
            if (!Boolean.TryParse(ConvertToString(value), out tempBooleanValue))
            {
                return false;
            }
            return Convert.ToBoolean(value);
        }

        public static Guid ConvertToGuid(this object value)
        {
            if (value == null)
            {
                return Guid.Empty;
            }

            if (value == DBNull.Value)
            {
                return Guid.Empty;
            }

            Guid tempGuidValue;

            // Any text Guid.Parse accepts passes, including braced or hyphen-less forms; anything
            // else gives Guid.Empty.
            if (!Guid.TryParse(ConvertToString(value), out tempGuidValue))
            {
                return Guid.Empty;
            }
            return Guid.Parse(ConvertToString(value));
        }

        public static Guid? ConvertToNullableGuid(this object value)
        {
            if (value == null)
            {
                return null;
            }

            if (value == DBNull.Value)
            {
                return null;
            }

            Guid tempGuidValue;

            if (!Guid.TryParse(ConvertToString(value), out tempGuidValue))
            {
                return null;
            }
            return Guid.Parse(ConvertToString(value));
        }

        public static byte[] ConvertToByteArray(this object value)
        {
            byte[] tempByteArrayValue = new byte[0];

            if (value == null || value == DBNull.Value)
            {
                return tempByteArrayValue;
            }

            // A non-null value that is not a byte array throws InvalidCastException.
            return (byte[])value;
        }

        public static decimal ConvertToDecimal(this object value)
        {
            if (value == null)
            {
                return 0.0M;
            }

            if (value == DBNull.Value)
            {
                return 0.0M;
            }

            return Convert.ToDecimal(value);
        }

        public static double ConvertToDouble(this object value)
        {
            if (value == null)
            {
                return 0.0;
            }

            if (value == DBNull.Value)
            {
                return 0.0;
            }

            return Convert.ToDouble(value);
        }

        public static double? ConvertToNullableDouble(this object value)
        {
            if (value == null)
            {
                return null;
            }

            if (value == DBNull.Value)
            {
                return null;
            }

            return Convert.ToDouble(value);
        }

        public static void CancelToken(this CancellationTokenSource token)
        {
            try
            {
                // A null source is skipped; ObjectDisposedException from a source disposed earlier
                // is swallowed, while exceptions thrown by registered cancellation callbacks still
                // propagate and leave Dispose uncalled.
                token?.Cancel();
                token?.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        #region Generic Extensions

        public static List<T> Randomize<T>(this IEnumerable<T> source)
        {
            // A new Random per call; OrderBy computes each element's random key once, so the
            // result is a new shuffled list and the source is left unchanged.
            var randomItem = new Random();
            return source.OrderBy(item => randomItem.Next()).ToList<T>();
        }

        #endregion

        #region ConcurrentBag

        public static void AddRange<T>(this ConcurrentBag<T> source, IEnumerable<T> toAdd)
        {
            foreach (var item in toAdd)
            {
                // Items are added one at a time, so other threads may see a partly added range.
                source.Add(item);
            }
        }

        public static void AddRange<T1, T2>(this ConcurrentDictionary<T1, T2> source, ConcurrentDictionary<T1, T2> toAdd)
        {
            foreach (var item in toAdd)
            {
                // GetOrAdd keeps any value already stored under a key, so on a clash the target's
                // entry wins.
                source.GetOrAdd(item.Key, item.Value);
            }
        }

        public static void Clear<T>(this IProducerConsumerCollection<T> bag)
        {
            if (bag == null)
            {
                return;
            }

            T item;
            // Drains by taking items until TryTake fails; items added by other threads meanwhile
            // may be removed too or remain.
            while (bag.TryTake(out item))
            {
            }
        }

        #endregion

        #region Uri

        public static Uri BaseUrl(this Uri url)
        {
            var uri = new Uri(url, "");
            return new Uri(uri.GetLeftPart(UriPartial.Authority));
        }

        public static Uri ConvertToUri(this string url)
        {
            if (Uri.IsWellFormedUriString(url, UriKind.RelativeOrAbsolute))
            {
                return new Uri(url, UriKind.RelativeOrAbsolute);
            }
            // For text that is not a well-formed URI this constructor call throws
            // UriFormatException, so such input ends in an exception.
            return new Uri("");
        }
        #endregion
    }
}
