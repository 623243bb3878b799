/*
 * Copies the keys, name, subscription position and update time of a Report into a read-only
 * snapshot. Create passes null through and is the only way to build one.
 */
using Shared.Storage.Reporting;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportReport
    {
        private DiagnosticsReportReport(Report report)
        {
            SubscriptionKey = report.SubscriptionKey;
            ReportName = report.ReportName;
            TimelineKey = report.TimelineKey;
            TimelinePublishKey = report.TimelinePublishKey;
            // The position is stored as its Format() text, and a null position stays null instead
            // of throwing.
            SubscriptionPosition = report.SubscriptionPosition?.Format();
            UpdatedUtcTime = report.UpdatedUtcTime;
        }

        public string SubscriptionKey { get; }
        public string ReportName { get; }
        public string TimelineKey { get; }
        public string TimelinePublishKey { get; }
        public string SubscriptionPosition { get; }
        public System.DateTime UpdatedUtcTime { get; }

        public static DiagnosticsReportReport Create(Report report)
        {
            return report == null ? null : new DiagnosticsReportReport(report);
        }
    }
}
