/*
 * Immutable result row of a time query: total seconds for one common id plus the grouped time
 * value, held in nullable or reference fields so ungrouped columns can be null; seconds are
 * widened from int to long.
 */
using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class QueryTimeRow
    {
        public QueryTimeRow(int commonId, int totalSeconds, string timelinePublishKey, int? hourOfDay, DateTime? date)
        {
            CommonId = commonId;
            TotalSeconds = totalSeconds;
            TimelinePublishKey = timelinePublishKey;
            HourOfDay = hourOfDay;
            Date = date;
        }

        public int CommonId { get; }
        public long TotalSeconds { get; }
        public string TimelinePublishKey { get; }
        public int? HourOfDay { get; }
        public DateTime? Date { get; }
    }
}
