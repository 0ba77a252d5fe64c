using System;
using System.Globalization;

namespace DRCommon
{
    /// <summary>
    /// Delays are in milliseconds, as Retry takes them.
    /// </summary>
    public static class DateUtils
    {
        public const int Seconds1 = 1000;
        public const int Seconds2 = 2000;
        public const int Seconds5 = 5000;
        public const int Seconds10 = 10000;
        public const int Seconds30 = 30000;
        public const int SecondsInHour = 3600;
        public const int MillisecondsIn5Minutes = 5 * 60 * 1000;

        /// <summary>
        /// The earliest Windows file time; a missing file reports it as its write time.
        /// </summary>
        public static readonly DateTime WinMinTimeUtc = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long UnixTimestampLong(this DateTime dt)
        {
            return (long)(dt.ToUniversalTime() - Epoch).TotalSeconds;
        }

        public static DateTime UnixTimestampToUtcDateTime(this long unixTimestamp)
        {
            return Epoch.AddSeconds(unixTimestamp);
        }

        /// <summary>
        /// Seconds since the Unix epoch, with the milliseconds as the fraction.
        /// </summary>
        public static double UnixTimestampWithMilliseconds(DateTime dt)
        {
            return Math.Round((dt.ToUniversalTime() - Epoch).TotalMilliseconds) / 1000.0;
        }

        /// <summary>
        /// Equal to the second, the precision the local database keeps.
        /// </summary>
        public static bool AreEqualTimestamps(this DateTime a, DateTime b)
        {
            return a.UnixTimestampLong() == b.UnixTimestampLong();
        }

        public static string ToStandardDateTime(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
