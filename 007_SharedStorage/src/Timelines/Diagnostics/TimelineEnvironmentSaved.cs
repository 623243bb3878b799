using System;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineEnvironmentSaved
    {
        /// <summary>
        /// At least one side must be present: before is null for a create and after is null for a
        /// delete.
        /// </summary>
        public TimelineEnvironmentSaved(TimelineEnvironment timelineEnvironmentBeforeSave, TimelineEnvironment timelineEnvironmentAfterSave)
        {
            if (timelineEnvironmentBeforeSave == null && timelineEnvironmentAfterSave == null)
                throw new ArgumentNullException(nameof(timelineEnvironmentAfterSave));

            TimelineEnvironmentBeforeSave = timelineEnvironmentBeforeSave;
            TimelineEnvironmentAfterSave = timelineEnvironmentAfterSave;
        }

        public string EnvironmentId => (TimelineEnvironmentBeforeSave ?? TimelineEnvironmentAfterSave).Environment.EnvironmentId;

        public TimelineEnvironment TimelineEnvironmentBeforeSave { get; }

        public TimelineEnvironment TimelineEnvironmentAfterSave { get; }
    }
}
