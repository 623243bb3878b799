/*
 * Pairs one activity and one report group with a timeline publish key string, all settable.
 */
namespace Shared.Storage.Reporting.ActivityReport.ActivityReader
{
    public class ActivityReaderWithTimelinePublishKeyResult
    {
        public string TimelinePublishKey { get; set; }
        public ActivityReportActivity ActivityReportActivity { get; set; }
        public ReportGroup ActivityReportGroup { get; set; }
    }
}
