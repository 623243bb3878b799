/*
 * Immutable record of a report status change, carrying the change type, the generator, the
 * timeline publish key and an exception. The constructor stores them without checks, so any of
 * them may be null.
 */
using System;

namespace Shared.Storage.Reporting
{
	public class ReportStatusChanged
	{
		public ReportStatusChanged(ReportStatusChangeType changeType, IReportGenerator reportGenerator, string timelinePublishKey, Exception exception)
		{
			ChangeType = changeType;
			ReportGenerator = reportGenerator;
			TimelinePublishKey = timelinePublishKey;
			Exception = exception;
		}

		public ReportStatusChangeType ChangeType { get; }

		public IReportGenerator ReportGenerator { get; }

		public string TimelinePublishKey { get; }

		public Exception Exception { get; }
	}
}
