using System;

namespace CyveTor.Client.Tracker.LocalStoreWriting
{
    public class LocalStoreActivity : LocalStoreActivityKey
    {
        public LocalStoreActivity(int activityId, string timelineType, object groupKey, string displayName, DateTimeOffset startTime, DateTimeOffset endTime)
            : base(timelineType, activityId)
        {
            GroupKey = groupKey;
            DisplayName = displayName;
            StartTime = startTime;
            EndTime = endTime;
        }

        public object GroupKey { get; }

        public string DisplayName { get; }

        public DateTimeOffset StartTime { get; }

        public DateTimeOffset EndTime { get; }
    }
}
