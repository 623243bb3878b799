/*
 * Immutable request for the top groups report: a date range, weekday and hour filters, an optional
 * result cap and the shared report settings. The constructor validates the hour and weekday
 * filters after storing them, and TopGroupsReports.GetAsync consumes the result.
 */
using System;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.TopGroups
{
    public class GetTopGroupsQuery : IDayOfWeekQuery, IHourOfDayQuery
    {
        public GetTopGroupsQuery(Date fromDate, Date toDate, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int? maxResultCount, CommonReportQuery reportQuery)
        {
            FromDate = fromDate;
            ToDate = toDate;
            DaysOfWeek = daysOfWeek;
            HoursOfDay = hoursOfDay;
            // Passed unchanged to GetTopGroupsAsync as its result limit.
            MaxResultCount = maxResultCount;
            ReportQuery = reportQuery;

            this.AssertHourOfDay();
            this.AssertDaysOfWeek();
        }

        public Date FromDate { get; private set; }
        public Date ToDate { get; private set; }
        public DayOfWeek[] DaysOfWeek { get; private set; }
        public int[] HoursOfDay { get; private set; }
        public int? MaxResultCount { get; private set; }
        public CommonReportQuery ReportQuery { get; private set; }
    }
}
