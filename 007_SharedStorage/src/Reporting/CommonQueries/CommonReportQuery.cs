/*
 * Holds the inputs of a report query: the timelines to report on, an optional per-team split of
 * timelines, at most one grouping type, a shift-day start hour value and the first weekday. Only
 * the timelines array is checked for null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Teams;

namespace Shared.Storage.Reporting.CommonQueries
{
	public class CommonReportQuery
	{
	    public CommonReportQuery(
	        ReportGroupType[] groupTypes, 
            CommonReportTimeline[] timelines, 
            IReadOnlyDictionary<CommonReportTeam, CommonReportTimeline[]> timelinesByTeam,
            int shiftDayStart,
            DayOfWeek firstDayOfWeek)
	    {
	        if (timelines == null)
	        {
	            throw new ArgumentNullException(nameof(timelines));
	        }

	        // Null or empty input gives null and one entry gives that entry, but two or more
	        // entries also give null, so a multi-group request reads the same as no grouping.
	        GroupType = 
	            groupTypes == null || groupTypes.Length == 0 
	            ? null 
	            : groupTypes.Length == 1 
	                ? (ReportGroupType?)groupTypes[0] 
	                : null;
	        Timelines = timelines;
	        TimelinesByTeam = timelinesByTeam;
	        ShiftDayStart = shiftDayStart;
	        FirstDayOfWeek = firstDayOfWeek;
	    }

	    public ReportGroupType? GroupType { get; }

	    public CommonReportTimeline[] Timelines { get; }

	    public IReadOnlyDictionary<CommonReportTeam, CommonReportTimeline[]> TimelinesByTeam { get; }

	    public int ShiftDayStart { get; }

	    public DayOfWeek FirstDayOfWeek { get; }

	    /// <summary>
	    /// Yields one publish key per timeline, in array order, including null keys.
	    /// </summary>
	    public string[] GetTimelinePublishKeys()
	    {
	        return Timelines.Select(t => t.TimelinePublishKey).ToArray();
	    }
	}
}
