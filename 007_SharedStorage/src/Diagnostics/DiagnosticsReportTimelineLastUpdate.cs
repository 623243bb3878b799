/*
 * Records when a timeline was last updated and, through DiagnosticsReportEnvironment.Create, from
 * which environment. Create returns null for null input.
 */
using Shared.Storage.Timelines;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportTimelineLastUpdate
    {
        private DiagnosticsReportTimelineLastUpdate(TimelineLastUpdate timelineLastUpdate)
        {
            UpdatedUtcTime = timelineLastUpdate.UpdatedUtcTime;
            Environment = DiagnosticsReportEnvironment.Create(timelineLastUpdate.Environment);
        }

        public System.DateTime UpdatedUtcTime { get; }
        public DiagnosticsReportEnvironment Environment { get; }

        public static DiagnosticsReportTimelineLastUpdate Create(TimelineLastUpdate timelineLastUpdate)
        {
            return timelineLastUpdate == null ? null : new DiagnosticsReportTimelineLastUpdate(timelineLastUpdate);
        }
    }
}
