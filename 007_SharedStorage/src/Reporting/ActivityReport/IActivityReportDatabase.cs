using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.Databases;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.Reporting.ActivityReport
{
	/// <summary>
	/// The activity report of each timeline, keyed by the timeline's publish key, and the group
	/// times summed from it.
	/// </summary>
	public interface IActivityReportDatabase
	{
		IEntityReportDatabase EntityReportDatabase { get; }

		Task<Report[]> GetReportsAsync(CancellationToken cancellationToken);
		Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken);
		/// <summary>
		/// Creates the report when update.Report has no timestamp yet; throws when the stored report
		/// has moved on since update.Report was read.
		/// </summary>
		Task<Report> UpdateReportAsync(ActivityReportUpdate update, CancellationToken cancellationToken);
		Task DeleteReportAsync(string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken);
		Task CollectGarbageAsync(CancellationToken cancellationToken);
		void ClearCache();

		Task<ActivityReportActivity> GetActivityAsync(string timelinePublishKey, int activityId, CancellationToken cancellationToken);
		Task<ActivityReportActivity[]> GetActivitiesByIdsAsync(string timelinePublishKey, int[] activityIds, CancellationToken cancellationToken);
		Task<Dictionary<string, ActivityReportActivity[]>> GetActivitiesAsync(string[] timelinePublishKeys, DateTime? fromTime, DateTime? toTime, CancellationToken cancellationToken);
		Task<ActivityReportActivity[]> GetActivitiesByGroupIdsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken);
		Task<Dictionary<string, ActiveTimeActivity[]>> GetSimpleActivitiesAsync(string[] timelinePublishKeys, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken);
		Task EnumerateActivitiesAsync(string timelinePublishKey, DateTime fromTime, DateTime toTime, int batchSize, Func<IReadOnlyList<ActivityReportActivity>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken);
		Task EnumerateActivitiesWithTimelinePublishKeyAsync(string[] timelinePublishKeys, DateTime fromTime, DateTime toTime, int batchSize, Func<IReadOnlyList<ActivityReportActivityWithTimelinePublishKey>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken);

		Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupIdsAsync(IEnumerable<ActivityReportCommonKey> keys, CancellationToken cancellationToken);
		Task<ActivityReportCommonGroup[]> GetCommonGroupsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken);
		Task<ActivityReportCommonGroupList[]> GetCommonGroupListsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken);

		Task<TimelineDayDbView[]> GetTotalSecondsByGroupDayAsync(string[] timelinePublishKeys, int[] commonIds, ReportGroupType reportGroupType,
			Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, GroupByTime groupByTime, DayOfWeek firstDayOfWeek,
			int[] hoursOfDay, int shiftDayStart, CancellationToken cancellationToken);
		Task<Dictionary<string, int>> GetTotalSecondsByTimelinePublishKeysAsync(string[] timelinePublishKeys, int[] commonIds, ReportGroupType reportGroupType,
			Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay,
			int shiftDayStart, CancellationToken cancellationToken);
		/// <summary>
		/// Seconds by common id, largest first; a report group type of ActivityReportTables.GroupListTimeType
		/// ranks group lists.
		/// </summary>
		Task<KeyValuePair<int, int>[]> GetTopGroupsAsync(string[] timelinePublishKeys, byte reportGroupType, int? maxResultCount,
			Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay,
			int shiftDayStart, CancellationToken cancellationToken);
		Task<int> GetTotalSecondsAsync(string[] timelinePublishKeys, byte reportGroupType,
			Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay,
			int shiftDayStart, CancellationToken cancellationToken);
	}
}
