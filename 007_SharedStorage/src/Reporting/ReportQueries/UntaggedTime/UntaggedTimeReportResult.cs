/*
 * Bundles the timelines of a report and their DateTime intervals, both keyed by the same timeline
 * key, with the requested date range.
 */
using Oblatix.CyveTor.Shared;
using Shared.Storage.Timelines;
using System;
using System.Collections.Generic;

namespace Shared.Storage.Reporting.ReportQueries.UntaggedTime
{
    public class UntaggedTimeReportResult
    {
        /// <summary>
        /// The dictionaries are stored as references, so later changes the caller makes to them
        /// show through the read-only views.
        /// </summary>
        public UntaggedTimeReportResult(Dictionary<string, Timeline> timelineByTimelineKey,
            Dictionary<string, Interval<DateTime>[]> intervalsByTimelineKey, DateTime fromDate, DateTime toDate)
        {
            TimelineByTimelineKey = timelineByTimelineKey;
            IntervalsByTimelineKey = intervalsByTimelineKey;
            FromDate = fromDate;
            ToDate = toDate;
        }

        public IReadOnlyDictionary<string, Timeline> TimelineByTimelineKey { get; }

        public IReadOnlyDictionary<string, Interval<DateTime>[]> IntervalsByTimelineKey { get; }

        public DateTime FromDate { get; }

        public DateTime ToDate { get; }
    }
}
