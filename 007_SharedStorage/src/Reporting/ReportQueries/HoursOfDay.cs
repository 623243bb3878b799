/*
 * Turns a from/to hour pair into the hour list used to filter a report, wrapping past midnight
 * when the from hour is later than the to hour.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Shared.Helpers;

namespace Shared.Storage.Reporting.ReportQueries
{
    public static class HoursOfDay
    {
        public static int[] Get(int fromHourOfDay, int toHourOfDay)
        {
            // Both bounds must lie from 0 to 23, otherwise ArgumentOutOfRangeException is thrown.
            if (fromHourOfDay < 0 || fromHourOfDay > 23)
                throw new ArgumentOutOfRangeException("fromHourOfDay", "Invalid from hour of day: " + fromHourOfDay);

            if (toHourOfDay < 0 || toHourOfDay > 23)
                throw new ArgumentOutOfRangeException("toHourOfDay", "Invalid from to of day: " + toHourOfDay);

            // The full 0-to-23 span returns null instead of an array.
            if (fromHourOfDay == 0 && toHourOfDay == 23)
                return null;

            // For 22 and 2, the run from 22 to 23 is followed by the run from 0 to 2.
            if (fromHourOfDay > toHourOfDay)
                return fromHourOfDay.Through(23).Concat(0.Through(toHourOfDay)).ToArray();

            return fromHourOfDay.Through(toHourOfDay).ToArray();
        }
    }
}
