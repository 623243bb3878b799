/*
 * Flattens a ChangeLog into strings for the diagnostics report. Its continuation point and both
 * bounds of its committed range are formatted as text.
 */
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportChangeLog
    {
        DiagnosticsReportChangeLog(ChangeLog changeLog)
        {
            ChangeLogKey = changeLog.ChangeLogKey;
            ContinuesFrom = changeLog.ContinuesFrom?.Format();
            // When CommitedRange is null, the null-conditional leaves both CommitedFrom and
            // CommitedTo null.
            CommitedFrom = changeLog.CommitedRange?.From.Format();
            CommitedTo = changeLog.CommitedRange?.To.Format();
        }

        public string ChangeLogKey { get; }
        public string ContinuesFrom { get; }
        public string CommitedFrom { get; }
        public string CommitedTo { get; }

        public static DiagnosticsReportChangeLog Create(ChangeLog changeLog)
        {
            // A null change log returns null rather than throwing.
            return changeLog == null ? null : new DiagnosticsReportChangeLog(changeLog);
        }
    }
}
