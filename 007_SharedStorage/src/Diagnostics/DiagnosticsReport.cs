/*
 * Builds a read-only diagnostics snapshot from host environment, system, device and process
 * details and from stored users, timeline environments, timelines, history entries and reports.
 * Create is the public entry point and forwards to the private constructor. The constructor turns
 * each input into its report-specific view type through that type's own Create factory. After
 * construction the properties only expose getters, so the snapshot cannot be changed.
 */
using System.Diagnostics;
using System.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.Reporting;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Users;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReport
    {
        /// <summary>
        /// Private, so code outside this class can only build a report through Create. System is
        /// assigned on every call, while each array section below is mapped independently of the
        /// others.
        /// </summary>
        DiagnosticsReport(HostEnvironmentType hostEnvironmentType, SystemInfo systemInfo, DeviceInfo deviceInfo, Process process, string dataLocation, ServerUser[] users, TimelineEnvironment[] timelineEnvironments, Timeline[] timelines, TimelineHistoryEntry[] timelineHistory, Report[] reports)
        {
            System = DiagnosticsReportSystem.Create(hostEnvironmentType, systemInfo, deviceInfo, process, dataLocation);
            // A null input array leaves its section null, while an empty array gives an empty
            // section. Select keeps element order, so each output index matches its input index.
            // The same rule holds for the four array sections that follow.
            Users = users == null ? null : users.Select(DiagnosticsReportUser.Create).ToArray();
            TimelineEnvironments = timelineEnvironments == null ? null : timelineEnvironments.Select(DiagnosticsReportTimelineEnvironment.Create).ToArray();
            Timelines = timelines == null ? null : timelines.Select(DiagnosticsReportTimeline.Create).ToArray();
            TimelineHistoryEntries = timelineHistory == null ? null : timelineHistory.Select(DiagnosticsReportTimelineHistoryEntry.Create).ToArray();
            Reports = reports == null ? null : reports.Select(DiagnosticsReportReport.Create).ToArray();
        }

        public DiagnosticsReportSystem System { get; }
        public DiagnosticsReportUser[] Users { get; }
        public DiagnosticsReportTimelineEnvironment[] TimelineEnvironments { get; }
        public DiagnosticsReportTimeline[] Timelines { get; }
        public DiagnosticsReportTimelineHistoryEntry[] TimelineHistoryEntries { get; }
        public DiagnosticsReportReport[] Reports { get; }

        /// <summary>
        /// Passes every argument unchanged to the constructor.
        /// </summary>
        public static DiagnosticsReport Create(HostEnvironmentType hostEnvironmentType, SystemInfo systemInfo, DeviceInfo deviceInfo, Process process, string dataLocation, ServerUser[] users, TimelineEnvironment[] timelineEnvironments, Timeline[] timelines, TimelineHistoryEntry[] timelineHistory, Report[] reports)
        {
            return new DiagnosticsReport(hostEnvironmentType, systemInfo, deviceInfo, process, dataLocation, users, timelineEnvironments, timelines, timelineHistory, reports);
        }
    }
}
