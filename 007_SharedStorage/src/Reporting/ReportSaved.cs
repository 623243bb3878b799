/*
 * Event data for a report save, holding the report before and after it. Either may be null but not
 * both, and ReportName and TimelinePublishKey come from the before version when it exists.
 */
using System;

namespace Shared.Storage.Reporting
{
	public class ReportSaved
	{
		public ReportSaved(Report reportBeforeSave, Report reportAfterSave)
		{
			if (reportBeforeSave == null && reportAfterSave == null)
			{
				throw new ArgumentNullException(nameof(reportAfterSave));
			}

			ReportBeforeSave = reportBeforeSave;
			ReportAfterSave = reportAfterSave;
		}

		public string ReportName => (ReportBeforeSave ?? ReportAfterSave).ReportName;

		public string TimelinePublishKey => (ReportBeforeSave ?? ReportAfterSave).TimelinePublishKey;

		public Report ReportBeforeSave { get; }

		public Report ReportAfterSave { get; }
	}
}
