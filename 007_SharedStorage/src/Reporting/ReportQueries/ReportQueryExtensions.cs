using System;
using System.Linq;
using Oblatix.CyveTor.Shared;

namespace Shared.Storage.Reporting.ReportQueries
{
	public static class ReportQueryExtensions
	{
		/// <summary>
		/// Null days mean every day.
		/// </summary>
		public static bool IsAllDaysOfWeek(this IDayOfWeekQuery query)
		{
			return query.DaysOfWeek == null || query.DaysOfWeek.Distinct().Count() == 7;
		}

		public static bool IsWithinDayOfWeek(this IDayOfWeekQuery query, Date date)
		{
			return query.IsAllDaysOfWeek() || query.DaysOfWeek.Contains(date.DayOfWeek);
		}

		public static void AssertDaysOfWeek(this IDayOfWeekQuery query)
		{
			if (query.DaysOfWeek != null && query.DaysOfWeek.Any(d => !Enum.IsDefined(typeof(DayOfWeek), d)))
				throw new ArgumentOutOfRangeException(nameof(query.DaysOfWeek), "Invalid day of week: " + string.Join(", ", query.DaysOfWeek));
		}

		/// <summary>
		/// Null hours mean every hour.
		/// </summary>
		public static void AssertHourOfDay(this IHourOfDayQuery query)
		{
			if (query.HoursOfDay != null && query.HoursOfDay.Any(h => h < 0 || h > 23))
				throw new ArgumentOutOfRangeException(nameof(query.HoursOfDay), "Invalid hour of day: " + string.Join(", ", query.HoursOfDay));
		}
	}
}
