/*
 * Represents one date's activity as integer intervals plus the start of the first interval and the
 * end of the last. The date can come from a shifted-day calculation or be given directly.
 */
using Oblatix.CyveTor.Shared;
using System;
using System.Linq;

namespace Shared.Storage.Reporting.ReportQueries.UntaggedTime
{
    public class IntervalsByDate
    {
        /// <summary>
        /// Needs a non-empty set of hour pieces that all fall on one shifted date, or Single and
        /// First throw.
        /// </summary>
        public IntervalsByDate(HourInterval[] hourIntervals, int shiftDayStart)
        {
            var data = hourIntervals
                .Select(at => Tuple.Create(at.Hour - shiftDayStart, at))
                .ToArray();
            Date = data.Select(at => at.Item1.Date).Distinct().Single();
            // Each offset is (HourOfDay + shiftDayStart) * 3600 plus the in-hour seconds. For
            // example, HourOfDay 20 with shiftDayStart 6 and a piece of 0..1800 gives
            // 93600..95400, so values can pass 86400.
            Intervals =
                data.Select(at => Interval.Create((at.Item1.HourOfDay + shiftDayStart) * 3600 + at.Item2.Interval.Start,
                        (at.Item1.HourOfDay + shiftDayStart) * 3600 + at.Item2.Interval.End))
                    .JoinIntervals()
                    .ToArray();

            StartTime = Intervals.First().Start;
            EndTime = Intervals.Last().End;
        }

        /// <summary>
        /// Stores the values as given, with no check that they match the intervals.
        /// </summary>
        public IntervalsByDate(Date date, Interval<int>[] intervals, int startTime, int endTime)
        {
            Date = date;
            Intervals = intervals;
            StartTime = startTime;
            EndTime = endTime;
        }

        public Date Date { get; }

        public Interval<int>[] Intervals { get; }

        public int StartTime { get; }

        public int EndTime { get; }
    }
}
