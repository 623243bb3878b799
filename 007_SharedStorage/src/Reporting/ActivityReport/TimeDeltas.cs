/*
 * Holds activity report data that is set once through constructors. TimeDeltas pairs per-group and
 * per-group-list time delta arrays. TimelineHourDbView and TimelineDayDbView each carry a total
 * seconds count, keyed by a publish key and hour or by an integer id and day.
 */
using Oblatix.CyveTor.Shared;

namespace Shared.Storage.Reporting.ActivityReport
{
    internal class TimeDeltas
    {
        public TimeDeltas(ActivityReportTimeDelta[] groupTimeDeltas, ActivityReportTimeDelta[] groupListTimeDeltas)
        {
            // Both arrays are kept by reference, not copied or null-checked, so later changes the
            // caller makes to them show through here.
            GroupTimeDeltas = groupTimeDeltas;
            GroupListTimeDeltas = groupListTimeDeltas;
        }
 
        public ActivityReportTimeDelta[] GroupTimeDeltas { get; }

        public ActivityReportTimeDelta[] GroupListTimeDeltas { get; }
    }

    public class TimelineHourDbView
    {
        public TimelineHourDbView(string timelinePublishKey, Hour hour, int totalSeconds)
        {
            TimelinePublishKey = timelinePublishKey;
            Hour = hour;
            TotalSeconds = totalSeconds;
        }

        public string TimelinePublishKey { get; }

        public Hour Hour { get; }

        public int TotalSeconds { get; }
    }

    public class TimelineDayDbView
    {
        public TimelineDayDbView(int commonId, Oblatix.CyveTor.Shared.Date day, int totalSeconds)
        {
            CommonId = commonId;
            Day = day;
            TotalSeconds = totalSeconds;
        }

        public int CommonId { get; }

        public Oblatix.CyveTor.Shared.Date Day { get; }

        public int TotalSeconds { get; }
    }
}
