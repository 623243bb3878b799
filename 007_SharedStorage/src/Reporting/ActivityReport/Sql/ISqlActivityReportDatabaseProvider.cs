/*
 * Supplies the SQL text, table descriptions and one prepared query for an activity report store.
 * Activities link to common groups and common group lists, which are looked up by key hash
 * parameters. Time totals live in group time tables, each chosen by a time-table rule and a report
 * group type byte, so every method that takes that pair addresses one such table. Report queries
 * combine report ids, common ids, hours of day, days of week and a day-start shift, with hour
 * ranges given per table as arrays of parameter pairs.
 */
using System;
using System.Collections.Generic;
using Shared.Storage.Databases;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.Reporting.ActivityReport.Sql {
	public enum ActivityReportTimeGrouping {
		Day,
		Year
	}

	public interface ISqlActivityReportDatabaseProvider {
		string ConnectionString { get; }

		DbTable ActivityTable { get; }
		string UpdateActivitySql();
		string UpdateActivityNamesSql();
		string UpdateActivityCommonGroupIdsSql();
		string UpdateActivityCommonGroupListIdsSql();
		string DeleteActivitySql();
		string CollectActivityGarbageSql();
		string GetActivitySql();
		/// <summary>
		/// fromTime, toTime and orderAscending are nullable, so either time bound and the ordering
		/// may be left unset.
		/// </summary>
		string GetActivitiesSql([NotNull] IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime, bool? orderAscending);
		string GetActivitiesByIdsSql([NotNull] IEnumerable<string> activityIdParameters);
		string GetActivitiesByGroupIdsSql([NotNull] IEnumerable<string> groupIdParameters);
		string DeleteActivityTimeByHourSql(int? queryIndex);

		string GetActiveTimeActivitiesSql([NotNull] IEnumerable<string> reportIdParameters, DateTime fromTime, DateTime toTime);
		string GetFirstLastActivitiesSql([NotNull] IEnumerable<string> reportIdParameters, bool onlyActive);
		string GetFirstLastActivitiesFromTagsSql([NotNull] IEnumerable<string> reportIdParameters, [NotNull]IEnumerable<string> tags, bool inverse);
		string GetLatestGroupListSql([NotNull] IEnumerable<string> reportIdParameters);

		DbTable CommonGroupTable { get; }

		[NotNull]
		string GetCommonGroupIdsSql([NotNull] IEnumerable<string> keyHashParameters);
		string UpdateCommonGroupSql(int? queryIndex);
		string ColllectCommonGroupGarbageSql();

		DbTable CommonGroupListTable { get; }

		[NotNull]
		string GetCommonGroupListIdsSql([NotNull] IEnumerable<string> keyHashParameters);
		[NotNull]
		string UpdateCommonGroupListSql();
		[NotNull]
		string CollectCommonGroupListGarbageSql();

		DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
		/// <summary>
		/// hourParameters may be null, while the key and id lists elsewhere are non-null.
		/// </summary>
		[NotNull]
		string GetGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType,
			[CanBeNull] IEnumerable<string> hourParameters);
		[NotNull]
		string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
		/// <summary>
		/// The only member here that returns a built DbQuery from concrete values rather than SQL
		/// text, so each call prepares the update for one report, hour and common id; dayOfWeek may
		/// be null.
		/// </summary>
		DbQuery UpdateGroupTimeQuery(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int totalSeconds, int reportId, DateTime hour, int? dayOfWeek, int commonId);
		[NotNull]
		string DeleteGroupTimeSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupTypel, int? queryIndex);
		[NotNull]
		string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);

		/// <summary>
		/// Overload that also takes hourParameters, which may be null, to narrow the deletion.
		/// </summary>
		[NotNull]
		string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType,
			[CanBeNull] IEnumerable<string> hourParameters);
		/// <summary>
		/// Copies time rows from one report group type to another under the same time-table rule.
		/// </summary>
		[NotNull]
		string CopyGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte oldReportGroupType, byte newReportGroupType);
		string MoveGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
		string CollectTimeGarbageSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);

		/// <summary>
		/// One overload takes parameter names for key starts; the overload below takes the int
		/// common ids themselves, with no parameter names.
		/// </summary>
		[NotNull]
		string GetCommonGroupListSql([NotNull] IEnumerable<string> keyStartParameters);
		[NotNull]
		string GetCommonGroupListSql([NotNull] IEnumerable<int> commonIds);

		/// <summary>
		/// hourQueryByTable maps each TableHourQueryKey to an array of parameter pairs, so one
		/// statement can span several tables with their own hour bounds.
		/// </summary>
		string GetQueryTimesSql(int[] reportIds, string selectColumn, string groupByColumn,
			Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
			int[] commonIds, int[] hoursOfDay, DayOfWeek[] daysOfWeek, int shiftDayStart);
		string GetHourOfDaySql(int[] hour);
		string GetHourOfDayColumnSql(int shiftDayStart);
		string GetDayOfWeekSql(DayOfWeek[] daysOfWeek, int shiftDayStart);
		string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int shiftDayStart);
		string GetGroupReportCommonGroupsSql([NotNull] IEnumerable<string> keyHashBatch, byte reportGroupType);
		/// <summary>
		/// This overload is marked CanBeNull, so callers must handle a null SQL string.
		/// </summary>
		[CanBeNull]
		string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds);

	    string GetTotalHoursSql(int[] reportIds, byte reportGroupType,
	        Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart);
	    /// <summary>
	    /// maxResultCount is nullable, so the caller may set no limit on the result count.
	    /// </summary>
	    string GetTopGroupsSql(int[] reportIds, byte reportGroupType, int? maxResultCount,
	        Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart);
		string GetTotalSecondsByReportIdsSql(IEnumerable<int> reportIds, IEnumerable<int> commonIds,
			byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
			DayOfWeek[] daysOfWeek, int[] hoursOfDay,
			int shiftDayStart);
		/// <summary>
		/// Key hashes are grouped by report group type byte, so one statement covers several group
		/// types.
		/// </summary>
		string GetGroupReportCommonGroupSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType);

		string GetTotalSecondsByReportHourSql(IEnumerable<int> reportIds, IEnumerable<int> commonIds,
			byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable);
		/// <summary>
		/// dateType and firstDayOfWeek add grouping of totals by day, week, month or year.
		/// </summary>
		string GetTotalSecondsByReportDaySql(IEnumerable<int> reportIds, IEnumerable<int> commonIds,
			byte reportGroupType,
			Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
			GroupByTime dateType, DayOfWeek firstDayOfWeek, int[] hoursOfDay, int shiftDayStart);
	}
}
