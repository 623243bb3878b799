/*
 * Calendar periods for grouping report totals, from day up to year.
 */
namespace Shared.Storage.Reporting.ReportQueries {
	public enum GroupByTime {
		Day = 0,
		Week = 1,
		Month = 2,
		Year = 3
	}
}
