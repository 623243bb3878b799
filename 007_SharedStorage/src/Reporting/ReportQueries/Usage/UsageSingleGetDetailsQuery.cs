/*
 * Carries day-of-week and hour-of-day filters for a usage details query, storing the given arrays
 * as they are.
 */
using System;

namespace Shared.Storage.Reporting.ReportQueries.Usage
{
    public class UsageSingleGetDetailsQuery : IDayOfWeekQuery, IHourOfDayQuery
    {
        public UsageSingleGetDetailsQuery(DayOfWeek[] daysOfWeek, int[] hoursOfDay)
        {
            DaysOfWeek = daysOfWeek;
            HoursOfDay = hoursOfDay;
        }

        public DayOfWeek[] DaysOfWeek { get; private set; }

        public int[] HoursOfDay { get; private set; }
    }
}
