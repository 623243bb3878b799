using System;
using System.Globalization;

namespace Oblatix.CyveTor.Shared.Activities.Helpers
{
    /// <summary>
    /// A user's day may start some hours after midnight; ShiftHours is that shift, set by the host.
    /// </summary>
    public static partial class DayStartShiftHelper
    {
        public static int ShiftHours { get; set; }

        /// <summary>
        /// The shifted start of a day given as yyyyMMdd.
        /// </summary>
        public static DateTime GetDate(int date)
        {
            return DateTime.ParseExact(date.ToString(CultureInfo.InvariantCulture), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal)
                .AddHours(ShiftHours);
        }

        /// <summary>
        /// Takes a shifted time back to the calendar time, so a shifted day start gives midnight.
        /// </summary>
        public static DateTime GetShiftedTime(DateTime time)
        {
            return time.AddHours(-ShiftHours);
        }
    }
}
