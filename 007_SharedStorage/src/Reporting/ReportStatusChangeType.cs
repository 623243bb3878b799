/*
 * Kinds of report status change: generator started, stopped, generator error, report error.
 */
namespace Shared.Storage.Reporting {
    public enum ReportStatusChangeType {
		ReportGeneratorStarted,
		ReportGeneratorStopped,
		ReportGeneratorError,
		ReportError
    }
}
