/*
 * Keeps a device display name, an update time and only the environment id from a
 * TimelineEnvironment. Create returns null for null input.
 */
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportTimelineEnvironment
    {
        private DiagnosticsReportTimelineEnvironment(TimelineEnvironment timelineEnvironment)
        {
            // Only the id is kept from the nested environment, and a null Environment gives a null
            // id.
            EnvironmentId = timelineEnvironment.Environment?.EnvironmentId;
            DeviceDisplayName = timelineEnvironment.DeviceDisplayName;
            UpdatedUtcTime = timelineEnvironment.UpdatedUtcTime;
        }

        public string EnvironmentId { get; }
        public string DeviceDisplayName { get; }
        public System.DateTime UpdatedUtcTime { get; }

        public static DiagnosticsReportTimelineEnvironment Create(TimelineEnvironment timelineEnvironment)
        {
            return timelineEnvironment == null ? null : new DiagnosticsReportTimelineEnvironment(timelineEnvironment);
        }
    }
}
