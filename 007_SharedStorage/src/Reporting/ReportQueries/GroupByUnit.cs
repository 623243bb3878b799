/*
 * Units for grouping report results: all, teams, users or sources.
 */
namespace Shared.Storage.Reporting.ReportQueries {
	public enum GroupByUnit {
		All = 0,
		Teams = 1,
		Users = 2,
		Sources = 3
	}
}
