using System;

namespace CyveTor.Client.Tracker.TimelineCommandGenerators.Commands
{
    /// <summary>
    /// Records that the group's activity lasted from StartTime to EndTime.
    /// </summary>
    public class AddActivityCommand
    {
        public AddActivityCommand(string groupKey, string groupName, DateTimeOffset startTime, DateTimeOffset endTime)
        {
            GroupKey = groupKey;
            GroupName = groupName;
            StartTime = startTime;
            EndTime = endTime;
        }

        public string GroupKey { get; }

        public string GroupName { get; }

        public DateTimeOffset StartTime { get; }

        public DateTimeOffset EndTime { get; }
    }
}
