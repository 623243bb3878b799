/*
 * Holds one DiagnosticsReport, set by the constructor and never replaced afterward.
 */
namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportLogEntry
    {
        public DiagnosticsReportLogEntry(DiagnosticsReport report)
        {
            Report = report;
        }

        public DiagnosticsReport Report { get; }
    }
}
