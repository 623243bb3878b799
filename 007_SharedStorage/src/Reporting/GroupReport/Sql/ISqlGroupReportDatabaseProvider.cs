/*
 * Declares a source of SQL text for the group report store; every member returns a string, a
 * DbTable or the connection string. Members fall into common groups, common group lists, per-rule
 * time tables, and query builders that mirror the aggregate methods of the group report database.
 * These builders take group types as byte and take report and common ids as sequences. Time-table
 * members take a GroupReportTimeTableRule together with a group type, so both values pick the
 * table addressed.
 */
using Shared.Storage.Databases;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;
using System;
using System.Collections.Generic;

namespace Shared.Storage.Reporting.GroupReport.Sql
{
    public interface ISqlGroupReportDatabaseProvider
    {
        string ConnectionString { get; }

        DbTable CommonGroupTable { get; }
        string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters);
        /// <summary>
        /// queryIndex is nullable, so callers may omit it; DeleteGroupTimeSql takes the same
        /// optional index.
        /// </summary>
        string UpdateCommonGroupSql(int? queryIndex);
        string ColllectCommonGroupGarbageSql();

        DbTable CommonGroupListTable { get; }
        string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters);
        string UpdateCommonGroupListSql();
        string CollectCommonGroupListGarbageSql();

        /// <summary>
        /// The table depends on both the rule and the byte group type, so one rule can address a
        /// different table for each group type.
        /// </summary>
        DbTable GroupTimeTable(GroupReportTimeTableRule timeTableRule, byte reportGroupType);
        string GetGroupTimesSql(GroupReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters);
        string GetGroupTimeDuplicatesSql(GroupReportTimeTableRule timeTableRule, byte reportGroupType);
        /// <summary>
        /// Unlike most builders here, this one takes the concrete values of a single row instead of
        /// parameter strings. In that row, dayOfWeek is nullable.
        /// </summary>
        string UpdateGroupTimeSql(GroupReportTimeTableRule timeTableRule, byte reportGroupType, int reportId,
            int hour, int? dayOfWeek, int commonId, int totalSeconds);
        string DeleteGroupTimeSql(GroupReportTimeTableRule timeTableRule, byte reportGroupTypel, int? queryIndex);
        string DeleteGroupTimesSql(GroupReportTimeTableRule timeTableRule, byte reportGroupType);
        /// <summary>
        /// Overload of DeleteGroupTimesSql that adds a sequence of hour strings; the other overload
        /// takes no hour argument.
        /// </summary>
        string DeleteGroupTimesSql(GroupReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters);
        /// <summary>
        /// Takes both a source and a target group type, whereas MoveGroupTimesSql takes only one.
        /// </summary>
        string CopyGroupTimesSql(GroupReportTimeTableRule timeTableRule, byte oldReportGroupType, byte newReportGroupType);
        string MoveGroupTimesSql(GroupReportTimeTableRule timeTableRule, byte reportGroupType);
        string CollectTimeGarbageSql(GroupReportTimeTableRule timeTableRule, byte reportGroupType);

        string GetCommonGroupListSql();
        string GetCommonGroupListSql(IEnumerable<int> commonIds);
        string GetQueryTimesSql(
            int[] reportIds,
            string selectColumns,
            string groupByColumns,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
            Dictionary<int, GroupReportCommonGroupList> groupLists,
            int[] hoursOfDay,
            DayOfWeek[] daysOfWeek,
            int shiftDayStart);

        /// <summary>
        /// These four builders return text derived from the same hour, day-of-week, date grouping
        /// and shiftDayStart values that the aggregate builders receive.
        /// </summary>
        string GetHourOfDaySql(int[] hour);
        string GetHourOfDayColumnSql(int shiftDayStart);
        string GetDayOfWeekSql(DayOfWeek[] daysOfWeek, int shiftDayStart);
        string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int shiftDayStart);
        string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType);
        string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds);
        string GetTotalHoursSql(int[] reportIds, byte reportGroupType, Dictionary<TableHourQueryKey,TableHourQuery[]> hourQueryByTable,DayOfWeek[] daysOfWeek, int[] hoursOfDay,int shiftDayStart);
        string GetTopGroupsSql(int[] reportIds, byte reportGroupType, int maxResultCount, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart);
        string GetTotalSecondsByReportIdsSql(
            IEnumerable<int> reportIds,
            IEnumerable<int> commonIds,
            byte reportGroupType,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek,
            int[] hoursOfDay,
            int shiftDayStart);

        /// <summary>
        /// Key hashes are grouped by byte group type, and each type holds a HashSet, so duplicate
        /// hashes within one type collapse to a single entry.
        /// </summary>
        string GetGroupReportCommonGroupSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType);
        /// <summary>
        /// Like the hour-level query of the database interface, this builder takes no day, hour or
        /// shift filters, while the day builder below takes all three.
        /// </summary>
        string GetTotalSecondsByReportHourSql(
            IEnumerable<int> reportIds,
            IEnumerable<int> commonIds,
            byte reportGroupType,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable);
        string GetTotalSecondsByReportDaySql(IEnumerable<int> reportIds,
            IEnumerable<int> commonIds,
            byte reportGroupType,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
            GroupByTime dateType,
            DayOfWeek firstDayOfWeek,
            int[] hoursOfDay,
            int shiftDayStart);
    }

    /// <summary>
    /// The members take the implicit values 0 and 1 in declaration order, so inserting or
    /// reordering members changes the numbers behind them.
    /// </summary>
    public enum GroupReportTimeGrouping
    {
        Day,
        Year,
    }
}
