/*
 * Copies a TimelineHistoryEntry's id, timeline keys, event type, event details and creation time
 * into a snapshot. Its environment is converted through DiagnosticsReportEnvironment.Create, the
 * same helper the last-update snapshot uses. Create returns null for null input.
 */
using System.Dynamic;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportTimelineHistoryEntry
    {
        private DiagnosticsReportTimelineHistoryEntry(TimelineHistoryEntry timelineHistoryEntry)
        {
            TimelineHistoryEntryId = timelineHistoryEntry.TimelineHistoryEntryId;
            TimelineKey = timelineHistoryEntry.TimelineKey;
            TimelinePublishKey = timelineHistoryEntry.TimelinePublishKey;
            EventType = timelineHistoryEntry.EventType;
            // The ExpandoObject is assigned as returned, with no copy made here, so its members
            // can still change after the snapshot is built.
            EventDetails = timelineHistoryEntry.EventDetails;
            Environment = DiagnosticsReportEnvironment.Create(timelineHistoryEntry.Environment);
            CreatedUtcTime = timelineHistoryEntry.CreatedUtcTime;
        }

        public int TimelineHistoryEntryId { get; }
        public string TimelineKey { get; }
        public string TimelinePublishKey { get; }
        public string EventType { get; }
        public ExpandoObject EventDetails { get; }
        public DiagnosticsReportEnvironment Environment { get; }
        public System.DateTime CreatedUtcTime { get; }

        public static DiagnosticsReportTimelineHistoryEntry Create(TimelineHistoryEntry timelineHistoryEntry)
        {
            return timelineHistoryEntry == null ? null : new DiagnosticsReportTimelineHistoryEntry(timelineHistoryEntry);
        }
    }
}
