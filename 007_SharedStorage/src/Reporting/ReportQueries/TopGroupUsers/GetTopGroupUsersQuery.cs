/*
 * Immutable request for a top group users report over a date range, filtered by weekday and hour,
 * with optional group keys and a result cap. The constructor stores every argument, then validates
 * the hour and weekday filters through the IHourOfDayQuery and IDayOfWeekQuery checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.TopGroupUsers
{
    public class GetTopGroupUsersQuery : IDayOfWeekQuery, IHourOfDayQuery
    {
        public GetTopGroupUsersQuery(Date fromDate, Date toDate, DayOfWeek[] daysOfWeek, int[] hoursOfDay, GroupByUnit groupBy, IEnumerable<string> groupKeys, int maxResultCount, CommonReportQuery reportQuery)
        {
            FromDate = fromDate;
            ToDate = toDate;
            DaysOfWeek = daysOfWeek;
            HoursOfDay = hoursOfDay;
            GroupBy = groupBy;
            // ToArray copies the caller's sequence once, so a lazy query is not re-enumerated
            // later; a null key list stays null.
            GroupKeys = groupKeys == null ? null : groupKeys.ToArray();
            MaxResultCount = maxResultCount;
            ReportQuery = reportQuery;

            // The checks run after the assignments because they read HoursOfDay and DaysOfWeek
            // from this instance.
            this.AssertHourOfDay();
            this.AssertDaysOfWeek();
        }

        public Date FromDate { get; private set; }
        public Date ToDate { get; private set; }
        public DayOfWeek[] DaysOfWeek { get; }
        public int[] HoursOfDay { get; }
        public GroupByUnit GroupBy { get; private set; }
        public string[] GroupKeys { get; private set; }
        public int MaxResultCount { get; private set; }
        public CommonReportQuery ReportQuery { get; private set; }
    }
}
