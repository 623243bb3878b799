/*
 * Query part carrying a non-null array of days of the week.
 */
using System;

namespace Shared.Storage.Reporting.ReportQueries {
	public interface IDayOfWeekQuery {
		[NotNull]
		DayOfWeek[] DaysOfWeek { get; }
	}
}
