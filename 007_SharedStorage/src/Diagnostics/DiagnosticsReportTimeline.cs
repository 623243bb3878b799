/*
 * Flattens a Timeline into a read-only snapshot. Keys, owner and name are copied, and the schema
 * is reduced to its type name. Each change log and the last update are converted through their own
 * Create factories. Create returns null for a null timeline.
 */
using System.Linq;
using Shared.Storage.Timelines;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportTimeline
    {
        private DiagnosticsReportTimeline(Timeline timeline)
        {
            TimelineKey = timeline.TimelineKey;
            PublishKey = timeline.PublishKey;
            EnvironmentId = timeline.EnvironmentId;
            OwnerId = timeline.OwnerId;
            Name = timeline.Name;
            // Schema and its Type are dereferenced without checks, so both must be non-null for
            // any timeline passed in.
            SchemaName = timeline.Schema.Type.Name;
            PublicChangeLog = DiagnosticsReportChangeLog.Create(timeline.PublicChangeLog);
            PrivateChangeLog = DiagnosticsReportChangeLog.Create(timeline.PrivateChangeLog);
            // UndoChangeLogs must be non-null. Each entry is converted in order and ToArray fixes
            // the result, so an empty list gives an empty array.
            UndoChangeLogs = timeline.UndoChangeLogs.Select(DiagnosticsReportChangeLog.Create).ToArray();
            // A null protocol stays null rather than becoming text.
            UpdateProtocol = timeline.UpdateProtocol?.ToString();
            LastUpdate = DiagnosticsReportTimelineLastUpdate.Create(timeline.LastUpdate);
        }

        public string TimelineKey { get; }
        public string PublishKey { get; }
        public string EnvironmentId { get; }
        public int OwnerId { get; }
        public string Name { get; }
        public string SchemaName { get; }
        public DiagnosticsReportChangeLog PublicChangeLog { get; }
        public DiagnosticsReportChangeLog PrivateChangeLog { get; }
        public DiagnosticsReportChangeLog[] UndoChangeLogs { get; }
        public string UpdateProtocol { get; }
        public DiagnosticsReportTimelineLastUpdate LastUpdate { get; }

        public static DiagnosticsReportTimeline Create(Timeline timeline)
        {
            return timeline == null ? null : new DiagnosticsReportTimeline(timeline);
        }
    }
}
