/*
 * Defines an immutable request for a report grouped by hours. It holds the date range, weekday and
 * hour filters, grouping unit, group keys and common report options. The constructor copies the
 * keys, then runs the hour and weekday checks on the values already assigned.
 */
namespace Shared.Storage.Reporting.ReportQueries.GroupReportByHours
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Oblatix.CyveTor.Shared;
	using Shared.Storage.Reporting.CommonQueries;

	public class GetGroupReportByHoursQuery : IHourOfDayQuery, IDayOfWeekQuery
	{
		public GetGroupReportByHoursQuery(Date fromDate, Date toDate, DayOfWeek[] daysOfWeek, int[] hoursOfDay, GroupByUnit groupBy, IEnumerable<string> groupKeys, CommonReportQuery reportQuery)
		{
			this.FromDate = fromDate;
			this.ToDate = toDate;
			this.DaysOfWeek = daysOfWeek;
			this.HoursOfDay = hoursOfDay;
			this.GroupBy = groupBy;
			// ToArray keeps a private copy, so a null sequence throws here and later changes to
			// the caller's sequence are not seen.
			this.GroupKeys = groupKeys.ToArray();
			this.ReportQuery = reportQuery;
			((IHourOfDayQuery)this).AssertHourOfDay();
			((IDayOfWeekQuery)this).AssertDaysOfWeek();
		}

		/// <summary>
		/// The setters are private, so code outside this class cannot change these values after the
		/// constructor's checks have run.
		/// </summary>
		public Date FromDate { get; private set; }
		public Date ToDate { get; private set; }
		public DayOfWeek[] DaysOfWeek { get; private set; }
		public int[] HoursOfDay { get; private set; }
		public GroupByUnit GroupBy { get; private set; }
		public string[] GroupKeys { get; private set; }
		public CommonReportQuery ReportQuery { get; private set; }
	}
}
