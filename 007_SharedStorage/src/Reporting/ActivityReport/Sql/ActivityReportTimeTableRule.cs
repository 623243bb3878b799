/*
 * Lists the rules that fold report hours into stored time buckets: each rule maps an hour to a
 * time part, widens a start and end hour to its own span, and builds an hour range from start, end
 * and two offsets.
 */
using System;
using Oblatix.CyveTor.Shared;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public class ActivityReportTimeTableRule
    {
        public ActivityReportTimeTableRule(ActivityReportTimeGrouping timeGrouping,
            bool containsDayOfWeekColumn,
            Func<Hour, ActivityReportTimePart> getTimePart,
            Func<Hour, Hour, Hour> startHour,
            Func<Hour, Hour, Hour> endHour,
            Func<Hour, Hour, int, int, Tuple<Hour, Hour>> createRange)
        {
            TimeGrouping = timeGrouping;
            ContainsDayOfWeekColumn = containsDayOfWeekColumn;
            GetTimePart = getTimePart;
            StartHour = startHour;
            EndHour = endHour;
            CreateRange = createRange;
        }

        public ActivityReportTimeGrouping TimeGrouping { get; }
        public bool ContainsDayOfWeekColumn { get; }
        public Func<Hour, ActivityReportTimePart> GetTimePart { get; }
        public Func<Hour, Hour, Hour> StartHour { get; }
        public Func<Hour, Hour, Hour> EndHour { get; }
        public Func<Hour, Hour, int, int, Tuple<Hour, Hour>> CreateRange { get; }
    }

    public static class ActivityReportTimeTableRules
    {
        public static readonly ActivityReportTimeTableRule[] All = new[]
        {
            new ActivityReportTimeTableRule(ActivityReportTimeGrouping.Year,
                true,
                (hour) => new ActivityReportTimePart((hour.Date.YearStartDate().StartHour() + hour.HourOfDay).StartDateTime, (int)hour.Date.DayOfWeek),
                (s, e) => s.Date.YearStartDate().StartHour(),
                (s, e) => s.Date.YearStartDate().AddYears(1).StartHour() - 1,
                (s, e, dsf, dst) => Tuple.Create(s, s + 23)
                ),
            new ActivityReportTimeTableRule(ActivityReportTimeGrouping.Day,
                false,
                (hour) => new ActivityReportTimePart(hour.StartDateTime, null),
                (s, e) => s,
                (s, e) => e,
                (s, e, dsf, dst) => Tuple.Create(s + dsf, e + dst)
                ),
        };

        /// <summary>
        /// Holds only while the Day rule stays last in All; reordering the array would point this
        /// index at another rule.
        /// </summary>
        public static readonly int DayRuleIndex = All.Length - 1;
    }
}
