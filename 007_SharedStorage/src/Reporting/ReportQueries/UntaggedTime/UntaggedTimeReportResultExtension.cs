/*
 * Turns the raw intervals of an untagged-time result into activity per shifted day. Timeline keys
 * are sorted into computer-usage and tag groups by the schema type name of their timelines. Each
 * interval is clipped to the result's range, cut into hour pieces, grouped by shifted date and
 * rebuilt as second offsets. The tagged and untagged views then intersect or subtract the tag days
 * from the usage days, date by date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;

namespace Shared.Storage.Reporting.ReportQueries.UntaggedTime
{
    public static class UntaggedTimeReportResultExtension
    {
        /// <summary>
        /// Each usage timeline is split into days on its own. Days from all usage timelines are
        /// then grouped by date, and their intervals are combined with JoinIntervals.
        /// </summary>
        public static IntervalsByDate[] GetComputerUsageIntervalsByDate(this UntaggedTimeReportResult result, int shiftDayStart)
        {
            var computerUsageTimelineKeys = GetTimelineKeys(result, ReportGroupType.ComputerUsage);

            var hourIntervals = result.IntervalsByTimelineKey
                .Where(t => computerUsageTimelineKeys.Contains(t.Key))
                .SelectMany(v => GetIntervalsByDate(v.Value, shiftDayStart, result.FromDate, result.ToDate))
                .ToArray();
            // Every group has at least one interval from GetIntervalsByDate, so First and Last
            // have something to read.
            var intervalsByDate = hourIntervals
                .GroupBy(g => g.Date, g => g.Intervals, (g, i) =>
                {
                    var intervals = i
                        .SelectMany(x => x)
                        .JoinIntervals()
                        .ToArray();
                    return new IntervalsByDate(g, intervals, intervals.First().Start, intervals.Last().End);
                })
                .ToArray();
            return intervalsByDate;
        }

        /// <summary>
        /// Unlike usage, all tag intervals are joined on DateTime before the split, so each date
        /// appears once and ToDictionary below cannot meet a duplicate key.
        /// </summary>
        public static IntervalsByDate[] GetTagIntervalsByDate(this UntaggedTimeReportResult result, int shiftDayStart)
        {
            var tagTimelineKeys = GetTimelineKeys(result, ReportGroupType.Tag);

            var tagIntervals = result.IntervalsByTimelineKey
                .Where(t => tagTimelineKeys.Contains(t.Key))
                .SelectMany(x => x.Value)
                .ToArray();
            var joinTagIntervals = tagIntervals.JoinIntervals().ToArray();
            var intervalsByDate = GetIntervalsByDate(joinTagIntervals, shiftDayStart, result.FromDate, result.ToDate);
            return intervalsByDate;
        }

        /// <summary>
        /// Keeps only the parts of usage that overlap tags. A day is dropped when it has no tag
        /// entry or when the intersection comes out empty.
        /// </summary>
        public static IntervalsByDate[] GetTaggedActiveIntervalsByDate(this UntaggedTimeReportResult result, int shiftDayStart)
        {
            var computerTimelinesIntervalsByDate = GetComputerUsageIntervalsByDate(result, shiftDayStart);

            var tagIntervals = GetTagIntervalsByDate(result, shiftDayStart).ToDictionary(x => x.Date, x => x.Intervals);

            var resultIntervals = computerTimelinesIntervalsByDate.Select(cui =>
            {
                Interval<int>[] tagInterval;
                if (tagIntervals.TryGetValue(cui.Date, out tagInterval))
                {
                    var intervals = cui.Intervals.IntervalIntersections(tagInterval, x => x.Start, x => x.End)
                        .SelectMany(x => x.Item2).ToArray();

                    if (intervals.Any())
                    {
                        return new IntervalsByDate(cui.Date, intervals, intervals.First().Start, intervals.Last().End);
                    }
                    return null;
                }
                return null;
            }).Where(ut => ut != null).ToArray();
            return resultIntervals;
        }

        /// <summary>
        /// Removes tag time from usage time. Days with no tags at all are returned unchanged, and
        /// days left empty after the subtraction are dropped.
        /// </summary>
        public static IntervalsByDate[] GetUntaggedActiveIntervalsByDate(this UntaggedTimeReportResult result, int shiftDayStart)
        {
            var computerTimelinesIntervalsByDate = GetComputerUsageIntervalsByDate(result, shiftDayStart);

            var tagIntervals = GetTagIntervalsByDate(result, shiftDayStart).ToDictionary(x => x.Date, x => x.Intervals);

            var resultIntervals = computerTimelinesIntervalsByDate.Select(cui =>
            {
                Interval<int>[] tagInterval;
                if (tagIntervals.TryGetValue(cui.Date, out tagInterval))
                {
                    var intervals = cui.Intervals.SubtractIntervals(tagInterval).ToArray();
                    if (intervals.Any())
                    {
                        return new IntervalsByDate(cui.Date, intervals, intervals.First().Start, intervals.Last().End);
                    }

                    return null;
                }
                // No tag intervals on this date, so all of that day's usage counts as untagged.
                return cui;
            }).Where(ut => ut != null).ToArray();
            return resultIntervals;
        }

        /// <summary>
        /// Grouping uses the same shifted-date expression as the IntervalsByDate constructor, so
        /// each group meets that constructor's one-date requirement.
        /// </summary>
        private static IntervalsByDate[] GetIntervalsByDate(Interval<DateTime>[] intervals, int shiftDayStart, DateTime fromDate, DateTime toDate)
        {
            var hourIntervals = intervals.SelectMany(i => CreateHourInterval(i, fromDate, toDate)).ToArray();

            var intervalsByDate = hourIntervals
                .GroupBy(at => (at.Hour - shiftDayStart).Date)
                .Where(at => at.Key >= SharedDateTimeHelper.ToDate(fromDate) && at.Key <= SharedDateTimeHelper.ToDate(toDate))
                .Select(g => new IntervalsByDate(g.ToArray(), shiftDayStart)).ToArray();

            return intervalsByDate;
        }

        /// <summary>
        /// Matches on the timeline schema's type name against the name mapped for the group type.
        /// The query is lazy, so each Contains call re-runs it.
        /// </summary>
        private static IEnumerable<string> GetTimelineKeys(UntaggedTimeReportResult result, ReportGroupType reportGroupType)
        {
            return result.TimelineByTimelineKey.Where(x => x.Value.Schema.Type.Name == ReportGroupTypeMap.GetSchemaName(reportGroupType)).Select(x => x.Key);
        }

        /// <summary>
        /// Clips the activity to the from and to range first, then yields one piece for every hour
        /// it touches.
        /// </summary>
        private static IEnumerable<HourInterval> CreateHourInterval(Interval<DateTime> activityInterval, DateTime fromDate, DateTime toDate)
        {
            var activityStartTime = SharedDateTimeHelper.GetMaxTime(fromDate, activityInterval.Start);
            var activityEndTime = SharedDateTimeHelper.GetMinTime(toDate, activityInterval.End);

            // For an activity from 09:15 to 10:30, the hour starting 09:00 gets 900..3600 and the
            // hour starting 10:00 gets 0..1800. Partial seconds are rounded by Convert.ToInt32.
            Func<Hour, Interval<int>> getTimeInterval = hour =>
            {
                var start = activityStartTime <= hour.StartDateTime ? 0 : Convert.ToInt32((activityStartTime - hour.StartDateTime).TotalSeconds);
                var end = activityEndTime >= hour.EndDateTime ? 3600 : Convert.ToInt32((activityEndTime - hour.StartDateTime).TotalSeconds);
                return Interval.Create(start, end);
            };

            var activeHours = SharedDateTimeHelper.StartHour(activityStartTime).Through(SharedDateTimeHelper.EndHour(activityEndTime));

            return activeHours.Select(h => new HourInterval(h, getTimeInterval(h)));
        }
    }
}
