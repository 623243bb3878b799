/*
 * Declares the asynchronous contract for writing and reading grouped report time data. It covers
 * one update entry point, lookups of common groups and group lists by id or by key, several
 * aggregate time queries, and garbage collection. Most aggregate queries share one filter set:
 * report ids, per-table hour queries, days of week, hours of day and a shiftDayStart offset. Every
 * method takes a cancellation token. The interface also exposes a matching SQL text provider and
 * an entity report database.
 */
using Shared.Annotations;
using Shared.Storage.Databases;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.GroupReport
{
    public interface IGroupReportDatabase
    {
        Task<Report> UpdateAsync(GroupReportUpdate update, CancellationToken cancellationToken);
        /// <summary>
        /// The two list overloads select either by group type plus a keyStart string, or by an
        /// explicit set of common ids.
        /// </summary>
        Task<GroupReportCommonGroupList[]> GetCommonGroupListsAsync(ReportGroupType reportGroupType, string keyStart, CancellationToken cancellationToken);
        Task<GroupReportCommonGroupList[]> GetCommonGroupListsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken);
        Task<GroupReportCommonGroup[]> GetCommonGroupsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken);
        Task<GroupReportCommonGroup[]> GetCommonGroupsAsync(ReportGroupType groupType, IEnumerable<string> keys, CancellationToken cancellationToken);
        /// <summary>
        /// Returns nested object arrays with no static type, so the caller decides how to read each
        /// value. Unlike the other aggregate methods, hoursOfDay comes before daysOfWeek here.
        /// Because the two arrays have different element types, swapping them is a compile error.
        /// </summary>
        Task<object[][]> GetQueryTimesAsync(
            int[] reportIds,
            string selectColumns,
            string groupByColumns,
            Dictionary<TableHourQueryKey,TableHourQuery[]> hourQueryByTable,
            Dictionary<int, GroupReportCommonGroupList> groupLists,
            int[] hoursOfDay,
            DayOfWeek[] daysOfWeek,
            int shiftDayStart,
            CancellationToken cancellationToken);

        Task<double> GetGroupTotalHoursAsync(
            int[] reportIds,
            ReportGroupType reportGroupType,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek,
            int[] hoursOfDay,
            int shiftDayStart,
            CancellationToken cancellationToken);

        Task<Dictionary<int,double>> GetTopGroupsTotalHoursByKeyAsync(
            int[] reportIds,
            ReportGroupType reportGroupType,
            int maxResultCount,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek,
            int[] hoursOfDay,
            int shiftDayStart,
            CancellationToken cancellationToken);

        /// <summary>
        /// Maps each requested GroupReportCommonKey to an int id, so a caller can resolve many keys
        /// in one call.
        /// </summary>
        Task<Dictionary<GroupReportCommonKey,int>> GetCommonGroupIdsAsync(
            IEnumerable<GroupReportCommonKey> commonKeys,
            CancellationToken cancellationToken);

        /// <summary>
        /// reportIds carries both not-null annotations, while commonGroupIds carries none.
        /// </summary>
        Task<Dictionary<int, int>> GetTotalSecondsByReportIdsAsync(
            [ItemNotNull][NotNull]int[] reportIds,
            int[] commonGroupIds,
            ReportGroupType reportGroupType,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek,
            int[] hoursOfDay,
            int shiftDayStart,
            CancellationToken cancellationToken);

        /// <summary>
        /// Unlike the day-level query below, this hour-level query takes no day-of-week,
        /// hour-of-day or shiftDayStart filters.
        /// </summary>
        Task<TimelineHourDbView[]> GetTotalSecondsByTimelineHourAsync(
            [NotNull][ItemNotNull] int[] reportId,
            int[] commonGroupIds,
            ReportGroupType reportGroupType,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
            CancellationToken cancellationToken);

        Task<TimelineDayDbView[]> GetTotalSecondsByGroupDayAsync(
            [NotNull][ItemNotNull] int[] reportId,
            int[] commonGroupIds,
            ReportGroupType reportGroupType,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
            GroupByTime dateType,
            DayOfWeek firstDayOfWeek,
            int[] hoursOfDay,
            int shiftDayStart,
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes an array of group types, so one call can cover several types.
        /// </summary>
        Task CollectGarbageAsync(ReportGroupType[] reportGroupTypes, CancellationToken cancellationToken);

        /// <summary>
        /// The provider takes group types as byte, whereas this interface uses ReportGroupType, so
        /// values are converted between the two when it is used.
        /// </summary>
        Sql.ISqlGroupReportDatabaseProvider SqlGroupReportDatabaseProvider { get; }
        IEntityReportDatabase EntityReportDatabase { get; }
    }
}
