/*
 * Builds an hours report for a set of groups, split into time periods. GetGroupReportByTimeQuery
 * carries the date range, the day-of-week and hour-of-day filters, the period unit and the group
 * keys. GroupReportByTimeReports.GetAsync resolves those keys to common group ids and fetches
 * seconds per group and day from the activity report database. It then filters and regroups those
 * rows in memory and emits one result per group, with one detail per period start date in the
 * range. Periods with no recorded time come out as zero hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.GroupReportByTime
{
    public class GetGroupReportByTimeQuery : IDayOfWeekQuery, IHourOfDayQuery
    {
        public GetGroupReportByTimeQuery(
            Date fromDate,
            Date toDate,
            DayOfWeek[] daysOfWeek,
            int[] hoursOfDay,
            GroupByTime groupBy,
            IEnumerable<string> groupKeys,
            CommonReportQuery reportQuery)
        {
            FromDate = fromDate;
            ToDate = toDate;
            DaysOfWeek = daysOfWeek;
            HoursOfDay = hoursOfDay;
            GroupBy = groupBy;
            // The keys are copied into an array so a lazily evaluated sequence is enumerated only
            // once; a null sequence throws here.
            GroupKeys = groupKeys.ToArray();
            ReportQuery = reportQuery;
            
            // The checks run after every property is set, since they are extension calls on this
            // query and read its own HoursOfDay and DaysOfWeek.
            this.AssertHourOfDay();
            this.AssertDaysOfWeek();
        }

        public Date FromDate { get; private set; }
        public Date ToDate { get; private set; }
        public DayOfWeek[] DaysOfWeek { get; private set; }
        public int[] HoursOfDay { get; private set; }
        public GroupByTime GroupBy { get; private set; }
        public string[] GroupKeys { get; private set; }
        public CommonReportQuery ReportQuery { get; private set; }
    }

    public class GroupByTimeReportResult
    {
        public GroupByTimeReportResult()
        {
        }

        public string Key { get; set; }
        public string Name { get; set; }
        public ByTimeDetailResult[] ByTimeDetails { get; set; }
    }

    public class ByTimeDetailResult
    {
        public ByTimeDetailResult()
        {
        }

        public DateTime Date { get; set; }
        public double TotalHours { get; set; }
    }

    public class OvertimeByDateResult
    {
        public OvertimeByDateResult()
        {
            
        }

        public DateTime  Date { get; set; }
        public double Value { get; set; }
    }

    public class GroupReportByTimeReports
    {
        private readonly ActivityReport.IActivityReportDatabase _groupReportDatabase;
        private readonly CommonQueries.CommonReportingQueries _commonReportingQueries;
        /// <summary>
        /// Not readonly: GetAsync replaces it on each call with a helper built for that query's
        /// first day of week, and the regrouping step reads it.
        /// </summary>
        private ReportingDateHelper _reportingDateHelper;

        public GroupReportByTimeReports(
            ActivityReport.IActivityReportDatabase groupReportDatabase,
            CommonQueries.CommonReportingQueries commonReportingQueries)
        {
            _groupReportDatabase = groupReportDatabase;
            _commonReportingQueries = commonReportingQueries;
        }

        public async Task<GroupByTimeReportResult[]> GetAsync(GetGroupReportByTimeQuery query, CancellationToken cancellationToken)
        {
            _reportingDateHelper = new ReportingDateHelper(query.ReportQuery.FirstDayOfWeek);
            
            // A group type is required because it feeds both the lookup keys and the database
            // query; without one, ArgumentException is thrown before any database call.
            if (query.ReportQuery.GroupType == null)
                throw new ArgumentException("ReportGroupType", "" + query.ReportQuery.GroupType);

            var timelinePublishKeys = query.ReportQuery.GetTimelinePublishKeys();

            // Each group key is hashed and paired with the group type cast to a byte, and the
            // database maps these to common ids; groupIds holds only the ids it returned.
            var keys = query.GroupKeys.Select(k => new ActivityReport.ActivityReportCommonKey((byte)query.ReportQuery.GroupType.Value,
                ReportHelper.CreateKeyHash(k)));
            var groupIdMap = await _groupReportDatabase.GetCommonGroupIdsAsync(keys, cancellationToken).ConfigureAwait(false);

            var groupIds = groupIdMap.Values.ToArray();

            Dictionary<Tuple<int, Date>, int> totalSecondsByGroupDay;

            // With no timeline publish keys nothing is summed: groups are fetched with an empty id
            // list and the totals map stays empty.
            if (!timelinePublishKeys.Any())
            {
                groupIds = new int[0];
                totalSecondsByGroupDay = new Dictionary<Tuple<int, Date>, int>();
            }
            else
            {
                // Table rule 0 is chosen only when no day-of-week filter applies and the report
                // groups by year; every other case uses the day rule.
                int tableRuleIndex = query.IsAllDaysOfWeek() && query.GroupBy == GroupByTime.Year
                    ? 0
                    : ActivityReport.Sql.ActivityReportTimeTableRules.DayRuleIndex;
                var hourTableQuery = _commonReportingQueries.GetHourQueryByTable(
                    query.FromDate,
                    query.ToDate,
                    tableRuleIndex,
                    query.ReportQuery.ShiftDayStart);

                // When days of week are filtered, the database must return per-day rows so each
                // day can be tested below; those rows are regrouped into query.GroupBy periods in
                // memory.
                GroupByTime groupByTime = query.IsAllDaysOfWeek()
                    ? query.GroupBy
                    : GroupByTime.Day;

                var rows = await _groupReportDatabase.GetTotalSecondsByGroupDayAsync(
                        timelinePublishKeys,
                        groupIds,
                        query.ReportQuery.GroupType.Value,
                        hourTableQuery,
                        groupByTime,
                        query.ReportQuery.FirstDayOfWeek,
                        query.HoursOfDay,
                        query.ReportQuery.ShiftDayStart,
                        cancellationToken)
                    .ConfigureAwait(false);

                var withinDayOfWeek = rows
                    .Where(x => query.IsWithinDayOfWeek(x.Day));

                // Rows are keyed by common id and by the start date GetStartDate gives for the
                // row's day, summing the seconds of rows that fall in the same period. These keys
                // must equal the dates from GetStartDates below, or the totals are not found.
                totalSecondsByGroupDay = withinDayOfWeek
                    .GroupBy(x => new { x.CommonId, Day = _reportingDateHelper.GetStartDate(x.Day, query.GroupBy) })
                    .ToDictionary(g => new Tuple<int, Date>(g.Key.CommonId, g.Key.Day), g => g.Sum(x => x.TotalSeconds));
            }

            var groups = await _groupReportDatabase.GetCommonGroupsAsync(groupIds, cancellationToken).ConfigureAwait(false);
            var results = groups
                .Select(g => new GroupByTimeReportResult
                {
                    Key = g.Key,
                    Name = g.Name,
                    ByTimeDetails = _commonReportingQueries
                            .GetStartDates(query.FromDate, query.ToDate, query.GroupBy, query.ReportQuery.FirstDayOfWeek)
                            .Select(d =>
                                new ByTimeDetailResult()
                                {
                                    Date = d.StartDateTime(),
                                    TotalHours = totalSecondsByGroupDay.GetValueOrDefault(new Tuple<int, Date>(g.CommonId, d)) / 3600.0
                                })
                            .ToArray()
                }).ToArray();

            return results;
        }
    }
}
