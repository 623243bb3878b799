/*
 * Describes which time column a report query groups by, as one of three nested cases: timeline
 * publish key, hour of day with a day-start shift, or a date grouped by GroupByTime with a first
 * weekday and a day-start shift.
 */
using System;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class QueryTimeColumn
    {
        /// <summary>
        /// A private constructor lets only the nested classes derive, so the set of cases stays
        /// closed.
        /// </summary>
        private QueryTimeColumn()
        {
        }

        public class TimelinePublishKey : QueryTimeColumn
        {
            public TimelinePublishKey()
            {
            }
        }

        public class HourOfDay : QueryTimeColumn
        {
            public HourOfDay(int shiftDayStart)
            {
                ShiftDayStart = shiftDayStart;
            }

            public int ShiftDayStart { get; }
        }

        public class Date : QueryTimeColumn
        {
            public Date(GroupByTime dateType, DayOfWeek firstDayOfWeek, int shiftDayStart)
            {
                DateType = dateType;
                FirstDayOfWeek = firstDayOfWeek;
                ShiftDayStart = shiftDayStart;
            }

            public GroupByTime DateType { get; }
            public DayOfWeek FirstDayOfWeek { get; }
            public int ShiftDayStart { get; }
        }
    }
}
