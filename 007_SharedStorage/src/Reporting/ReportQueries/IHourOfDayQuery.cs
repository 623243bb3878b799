/*
 * Query part carrying a non-null array of hours of the day.
 */
namespace Shared.Storage.Reporting.ReportQueries {
	public interface IHourOfDayQuery {
		[NotNull]int[] HoursOfDay { get; }
	}
}
