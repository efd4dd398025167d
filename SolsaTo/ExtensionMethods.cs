/*
 * Gathers static extension helpers used across the app: in-place sorting of an observable
 * collection, null-tolerant string comparison and trimming, Unix-second date conversion,
 * relative-time text built from localized resources, stream and hashing utilities, and a fixed
 * en-US number formatter. The methods do not call one another and share no state. The time-unit
 * constants are used only by ToRelativeTime. Sort and ToRelativeTime catch their own exceptions
 * instead of throwing: Sort reports them to Helpers.Utils.TrackError, and ToRelativeTime falls
 * back to a plain date string.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using SolsaTo.Resx;

namespace SolsaTo
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Time units are counted in seconds, so the thresholds in ToRelativeTime compare directly
        /// against TotalSeconds. MONTH is a flat 30 days, so 12 * MONTH is 31,104,000 seconds, or
        /// 360 days.
        /// </summary>
        const int SECOND = 1;
        const int MINUTE = 60 * SECOND;
        const int HOUR = 60 * MINUTE;
        const int DAY = 24 * HOUR;
        const int MONTH = 30 * DAY;

        /// <summary>
        /// Reorders the collection in place with Move calls rather than replacing it, so observers
        /// get Move change notifications. It first builds a sorted copy. Then, for each target
        /// index i, it finds the matching item at or after i and moves it to i. Items already in
        /// place are not touched. The lock only excludes other code that locks the same collection
        /// instance. If a step fails, the exception is tracked and swallowed, which can leave the
        /// collection partly sorted.
        /// </summary>
        public static void Sort<T>(this ObservableCollection<T> collection, bool descending = false) where T : IComparable
        {
            try
            {
                lock (collection)
                {
                    List<T> sorted;
                    if (descending)
                        sorted = collection.OrderByDescending(x => x).ToList();
                    else
                        sorted = collection.OrderBy(x => x).ToList();

                    // Example: [3,1,2] ascending gives sorted [1,2,3]. At i=0, 1 is found at n=1
                    // and moved, giving [1,3,2]. At i=1, 2 is found at n=2 and moved, giving
                    // [1,2,3]. At i=2, n equals i and nothing moves.
                    for (var i = 0; i < sorted.Count; i++)
                    {
                        // Searched from i on, so an equal item already placed before i is not moved
                        // again; not found gives Count, which the guard below skips.
                        var n = i + collection.Skip(i).TakeWhile(x => !EqualityComparer<T>.Default.Equals(x, sorted[i])).Count();

                        if (n >= 0 && n < sorted.Count)
                        {
                            if (n != i)
                            {
                                // If a single move fails, it is tracked and the loop goes on to
                                // the next index.
                                try
                                {
                                    collection.Move(n, i);
                                } 
                                catch (Exception ex) { Helpers.Utils.TrackError(ex); }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Tracking can itself throw, and that is swallowed too, so Sort never lets an
                // exception escape.
                try
                {
                    Helpers.Utils.TrackError(ex);
                } 
                catch (Exception) { }
            }
           
        }

        /// <summary>
        /// Null-safe string.Equals(string), case insensitive by default
        /// </summary>
        public static bool SafeEquals(this string str, string value, bool ignoreCase = true)
        {
            // Returns false when either side is null, even when both are null, unlike
            // string.Equals(null, null).
            if (str == null || value == null)
                return false;

            // Case folding uses ToLower with the current culture, so the outcome follows the
            // device culture.
            if (ignoreCase)
                return str.ToLower().Equals(value.ToLower());
            else
                return str.Equals(value);
        }

        /// <summary>
        /// Returns at most the first |maxLength| characters, and null or empty input comes back
        /// unchanged. Example: "abcdef".Left(3) and "abcdef".Left(-3) both give "abc".
        /// </summary>
        public static string Left(this string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            maxLength = Math.Abs(maxLength);

            return (value.Length <= maxLength
                   ? value
                   : value.Substring(0, maxLength)
                   );
        }

        /// <summary>
        /// Returns the last maxLength characters, and a string no longer than that comes back
        /// unchanged. Example: "abcdef".Right(2) gives "ef". Unlike Left, a null input becomes an
        /// empty string.
        /// </summary>
        public static string Right(this string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
                value = String.Empty;

            else if (value.Length > maxLength)
                value = value.Substring(value.Length - maxLength, maxLength);

            return value;
        }

        /// <summary>
        /// Null-safe string.Contains(string), case insensitive by default
        /// </summary>
        public static bool SafeContains(this string str, string value, bool ignoreCase = true)
        {
            // A null value gives false, even though a non-null str would contain an empty value.
            if (str == null || value == null)
                return false;

            if (ignoreCase)
                return str.ToLower().Contains(value.ToLower());
            else
                return str.Contains(value);
        }

        /// <summary>
        /// Null-safe string.StartsWith(string), case insensitive by default
        /// </summary>
        public static bool SafeStartsWith(this string str, string value, bool ignoreCase = true)
        {
            // Same null rule as SafeContains: a null on either side gives false rather than
            // throwing.
            if (str == null || value == null)
                return false;

            if (ignoreCase)
                return str.ToLower().StartsWith(value.ToLower());
            else
                return str.StartsWith(value);
        }

        /// <summary>
        /// Only ASCII A to Z and a to z count, so accented and other alphabetic characters give
        /// false.
        /// </summary>
        public static bool IsEnglishLetter(this char c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
        }

        public static bool IsNullOrEmpty(this string str) => string.IsNullOrEmpty(str);

        public static bool IsNullOrWhiteSpace(this string str) => string.IsNullOrWhiteSpace(str);

        /// <summary>
        /// Escape URL
        /// </summary>
        public static string EscapeDataString(this string str)
        {
            // Null or empty input gives an empty string, where Uri.EscapeDataString would throw on
            // null.
            if (string.IsNullOrEmpty(str))
                return "";

            return Uri.EscapeDataString(str);
        }

        /// <summary>
        /// Converts the timestamp sent from the server to a C# date
        /// </summary>
        /// <returns>C# Date</returns>
        public static DateTime FromUTC(this long unixTime)
        {
            // The input is seconds since the Unix epoch and the result has Kind Utc. For example,
            // 86400 gives exactly one day after the epoch.
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
            return epoch.AddSeconds(unixTime);
        }

        /// <summary>
        /// Converts a C# DateTime to a Unix time stamp
        /// </summary>
        /// <returns>Long</returns>
        public static long ToUTC(this DateTime date)
        {

            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Converts to universal time first, then floors the seconds elapsed, so fractions drop
            // toward negative infinity. For example, 1.9 seconds after the epoch gives 1, and 0.5
            // seconds before gives -1.
            return (long)Math.Floor((date.ToUniversalTime() - epoch).TotalSeconds);
        }

        /// <summary>
        /// Shorthand for a loop, like node.each
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> enumeration, Action<T> action)
        {
            // Runs the action eagerly on each item in enumeration order, and an exception from the
            // action ends the loop.
            foreach (var item in enumeration)
            {
                action(item);
            }
        }

        /// <summary>
        /// Converts streams to byte arrays
        /// </summary>
        public static byte[] ToByteArray(this Stream stream)
        {
            // Copies from the stream's current position to its end. The source is neither rewound
            // nor disposed here.
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Converts a date to relative time (e.g. 2 hours ago or 2 days ago)
        /// </summary>
        /// <returns>Converted date</returns>
        public static string ToRelativeTime(this DateTime date)
        {
            // Measures the gap from date to now and picks the first bucket whose limit exceeds it.
            // Math.Abs lets future dates select a bucket too. Counts come from the TimeSpan
            // components: for example, 5 hours 40 minutes passes the 3-hour limit and gives
            // TIME_HOURS with 5.
            String res;
            try
            {
                DateTime then = date;
                // date is compared by raw ticks against UTC now, so it must already be in UTC for
                // the gap to be right.
                DateTime now = DateTime.UtcNow;
                TimeSpan ts = new TimeSpan(now.Ticks - then.Ticks);
                double delta = Math.Abs(ts.TotalSeconds);

                if (delta < 1 * MINUTE)
                    res = AppResources.TIME_JUSTNOW;
                else if (delta < 2 * MINUTE)
                    res = AppResources.TIME_MINUTE;
                else if (delta < 60 * MINUTE)
                    res = string.Format(AppResources.TIME_MINUTES, ts.Minutes);
                else if (delta < 3 * HOUR)
                    res = AppResources.TIME_HOUR;
                else if (delta < 24 * HOUR)
                    res = string.Format(AppResources.TIME_HOURS, ts.Hours);
                else if (delta < 48 * HOUR)
                    res = AppResources.TIME_YESTERDAY;
                else if (delta < 30 * DAY)
                    res = string.Format(AppResources.TIME_DAYS, ts.Days);
                else if (delta < 12 * MONTH)
                {
                    // Counts whole 30-day months, so 75 days gives 2 and TIME_MONTHS. A count of 0
                    // or 1 uses the singular text.
                    int months = Convert.ToInt32(Math.Floor((double)ts.Days / 30));
                    res = months <= 1 ? AppResources.TIME_MONTH : string.Format(AppResources.TIME_MONTHS, months);
                }
                else
                {
                    // Years use 365 days, but this branch starts at 360 days. So anything from 360
                    // to 729 days gives the singular TIME_YEAR, and 730 days gives 2.
                    int years = Convert.ToInt32(Math.Floor((double)ts.Days / 365));
                    res = years <= 1 ? AppResources.TIME_YEAR : string.Format(AppResources.TIME_YEARS, years);
                }
            }
            catch (Exception)
            {
                // Any failure here, such as a resource format string that does not fit its
                // argument, falls back to the date's default text.
                res = date.ToString();
            }
            

            return res;
        }

        /// <summary>
        /// Hash string with SHA256
        /// </summary>
        /// <returns>Sha256 Hash</returns>
        /// <param name="rawData">String to hash</param>
        public static string ComputeSha256Hash(this string rawData)
        {
            // Encodes the text as UTF-8, hashes it, and writes each of the 32 bytes as two
            // lowercase hex digits, giving 64 characters. A null input throws.
            using (SHA256 sha256Hash = SHA256.Create())
            {
                // ComputeHash - returns byte array  
                byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }

        public static void TrackError(this Exception e) => Helpers.Utils.TrackError(e);

        public static string ToEnString(this double value)
        {
            // Formats with en-US so the decimal separator is a period. For example, 1.5 gives
            // "1.5" even under a culture that uses a comma.
            return value.ToString(System.Globalization.CultureInfo.GetCultureInfo("en-US"));
        }
    }
}
