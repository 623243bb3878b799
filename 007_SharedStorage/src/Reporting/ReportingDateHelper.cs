using System;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.Reporting
{
	/// <summary>
	/// Periods of a report: days, weeks starting on the given day, calendar months and years.
	/// </summary>
	public class ReportingDateHelper
	{
		private readonly DayOfWeek _firstDayOfWeek;

		public ReportingDateHelper(DayOfWeek firstDayOfWeek)
		{
			_firstDayOfWeek = firstDayOfWeek;
		}

		public Date GetStartDate(Date date, GroupByTime groupBy)
		{
			switch (groupBy)
			{
				case GroupByTime.Day:
					return date;
				case GroupByTime.Week:
					return date.AddDays(-(((int)date.DayOfWeek - (int)_firstDayOfWeek + 7) % 7));
				case GroupByTime.Month:
					return new Date(date.Year, date.Month, 1);
				case GroupByTime.Year:
					return new Date(date.Year, 1, 1);
				default:
					throw new ArgumentOutOfRangeException(nameof(groupBy));
			}
		}

		public Date GetNextStartDate(Date startDate, GroupByTime groupBy)
		{
			switch (groupBy)
			{
				case GroupByTime.Day:
					return startDate.AddDays(1);
				case GroupByTime.Week:
					return startDate.AddDays(7);
				case GroupByTime.Month:
					return new Date(startDate.DateTime.AddMonths(1));
				case GroupByTime.Year:
					return startDate.AddYears(1);
				default:
					throw new ArgumentOutOfRangeException(nameof(groupBy));
			}
		}
	}
}
