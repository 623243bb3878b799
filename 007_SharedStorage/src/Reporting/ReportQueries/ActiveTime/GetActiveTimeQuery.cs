/*
 * Holds the immutable data for an active-time report. GetActiveTimeQuery carries the date range,
 * weekday and hour filters, grouping unit and an optional tag-combination filter. The result nests
 * per-day figures inside groups, and the groups inside a date-range result. The query runs its
 * hour and weekday checks in its constructor, after those filter fields are set.
 */
namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reactive.Linq;
	using Oblatix.CyveTor.Shared;
	using Shared.Storage.Reporting.CommonQueries;

	public class GetActiveTimeDay
	{
		public GetActiveTimeDay(Date day, TimeSpan activeAverageStartTime, TimeSpan activeAverageEndTime, TimeSpan activeTotalTime, TimeSpan awayTotalTime, int awayCount, Interval<TimeSpan>[] activeTimeIntervals, int[] activeUserIds)
		{
			this.Day = day;
			this.ActiveAverageStartTime = activeAverageStartTime;
			this.ActiveAverageEndTime = activeAverageEndTime;
			this.ActiveTotalTime = activeTotalTime;
			this.AwayTotalTime = awayTotalTime;
			this.AwayCount = awayCount;
			this.ActiveTimeIntervals = activeTimeIntervals;
			this.ActiveUserIds = activeUserIds;
			// Derived once from the array length, so it is the count of ids passed in; a null
			// array fails here rather than on first use.
			this.NoOfActiveUsers = activeUserIds.Length;
		}

		public Date Day { get; }
		public TimeSpan ActiveAverageStartTime { get; }
		public TimeSpan ActiveAverageEndTime { get; }
		public TimeSpan ActiveTotalTime { get; }
		public TimeSpan AwayTotalTime { get; }
		public int AwayCount { get; }
		public Interval<TimeSpan>[] ActiveTimeIntervals { get; }
		public int[] ActiveUserIds { get; }
		public int NoOfActiveUsers { get; }
	}

	public class GetActiveTimeGroup
	{
		/// <summary>
		/// Unlike a day's times, the group's average start and end times are nullable, so a group
		/// can carry no averages while still listing its days.
		/// </summary>
		public GetActiveTimeGroup(string groupId, string groupName, TimeSpan? activeAverageStartTime, TimeSpan? activeAverageEndTime, IEnumerable<GetActiveTimeDay> activeDays)
		{
			this.GroupId = groupId;
			this.GroupName = groupName;
			this.ActiveAverageStartTime = activeAverageStartTime;
			this.ActiveAverageEndTime = activeAverageEndTime;
			// ToArray enumerates the sequence once and keeps its own array, so a lazy query runs
			// here and later changes to the caller's sequence are not seen.
			this.ActiveDays = activeDays.ToArray();
		}

		public string GroupId { get; }
		public string GroupName { get; }
		public TimeSpan? ActiveAverageStartTime { get; }
		public TimeSpan? ActiveAverageEndTime { get; }
		public GetActiveTimeDay[] ActiveDays { get; }
	}

	public class GetActiveTimeResult
	{
		public GetActiveTimeResult(Date fromDate, Date toDate, IEnumerable<GetActiveTimeGroup> groups)
		{
			this.FromDate = fromDate;
			this.ToDate = toDate;
			// As with the group's days, the groups are copied into an array here, so a null
			// sequence throws at construction.
			this.Groups = groups.ToArray();
		}

		public Date FromDate { get; }
		public Date ToDate { get; }
		public GetActiveTimeGroup[] Groups { get; }
	}

	public class GetActiveTimeQuery : IHourOfDayQuery, IDayOfWeekQuery
	{
		public GetActiveTimeQuery(Date fromDate, Date toDate, DayOfWeek[] daysOfWeek, int[] hoursOfDay, GroupByUnit groupBy, CommonReportQuery reportQuery, string[] activeTagCombinations = null, bool inverseActiveTagCombinations = false)
		{
			// Every filter field is assigned before the hour and weekday checks below, so the
			// checks read the caller's values; the tag fields are set only after the checks.
			FromDate = fromDate;
			ToDate = toDate;
			DaysOfWeek = daysOfWeek;
			HoursOfDay = hoursOfDay;
			GroupBy = groupBy;
			ReportQuery = reportQuery;
			((IHourOfDayQuery)this).AssertHourOfDay();
			((IDayOfWeekQuery)this).AssertDaysOfWeek();
			// Left null when the caller gives no tag combinations, so readers of this property
			// must allow null.
			ActiveTagCombinations = activeTagCombinations;
			InverseActiveTagCombinations = inverseActiveTagCombinations;
		}

		public Date FromDate { get; }
		public Date ToDate { get; }
		public DayOfWeek[] DaysOfWeek { get; }
		public int[] HoursOfDay { get; }
		public GroupByUnit GroupBy { get; }
		public CommonReportQuery ReportQuery { get; }
		public string[] ActiveTagCombinations { get; }

		public bool InverseActiveTagCombinations { get; }
	}
}
