using System;
using System.Globalization;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static partial class SharedDateTimeHelper
    {
        /// <summary>
        /// ISO 8601 with the offset, e.g. 2024-03-01T09:30:00.0000000+01:00; a UTC time ends in Z.
        /// </summary>
        public static string FormatIso8601(DateTime time)
        {
            return time.ToString("o", CultureInfo.InvariantCulture);
        }

        public static Date ToDate(DateTime time)
        {
            return new Date(time);
        }

        public static Hour StartHour(DateTime time)
        {
            return new Hour(time);
        }

        /// <summary>
        /// The hour holding the last moment before time, so an end on the hour closes the hour
        /// before it.
        /// </summary>
        public static Hour EndHour(DateTime time)
        {
            return new Hour(time.AddTicks(-1));
        }

        public static DateTime GetMaxTime(DateTime first, DateTime second)
        {
            return first >= second ? first : second;
        }

        public static DateTime GetMinTime(DateTime first, DateTime second)
        {
            return first <= second ? first : second;
        }
    }
}
