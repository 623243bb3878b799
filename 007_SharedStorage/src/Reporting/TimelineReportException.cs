/*
 * Wraps a failure from a timeline report update and keeps the updater involved, so handlers can
 * reach it alongside the inner exception.
 */
using System;

namespace Shared.Storage.Reporting
{
	public class TimelineReportException : Exception
	{
		public TimelineReportException(
			TimelineReportUpdater reportUpdater,
			string message, Exception innerException
		) : base(message, innerException)
		{
			this.ReportUpdater = reportUpdater;
		}

		public TimelineReportUpdater ReportUpdater { get; set; }
	}
}
