/*
 * Builds the SQL text that the activity-report store runs against SQLite. It covers the activity
 * table, its per-hour index table, the common group and common group-list tables, and the
 * per-grouping time tables. Most methods return statements with @-named parameters for the caller
 * to bind; list arguments are parameter names that get "@" put in front, while the aggregate query
 * methods write integer ids and quoted key hashes straight into the text. Activity reads over a
 * short window first find ids in the hour index and then join to the activity rows; longer windows
 * test activity times for overlap with the window. Aggregate queries join one branch per entry of
 * hourQueryByTable with union all, filter the combined rows by report, weekday and hour of day,
 * and sum TotalSeconds per group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.SQLite.Reporting.ActivityReport
{
    /// <summary>
    /// An instance holds only the connection string and table descriptors, so its methods share no
    /// mutable state and can be called in any order.
    /// </summary>
    public class SQLiteActivityReportDatabaseProvider : ISqlActivityReportDatabaseProvider
    {
        /// <summary>
        /// Most table names here are built from this prefix, either by interpolation or by the
        /// ActivityReportTables helpers, so changing it renames those tables together.
        /// </summary>
        public static readonly string TablePrefix = "Ar_";

        public string ConnectionString { get; }

        public DbTable ActivityTable { get; }

        /// <summary>
        /// Property initializers can use TablePrefix because static fields are initialized before
        /// any instance is created.
        /// </summary>
        public DbTable CommonGroupTable { get; } = ActivityReportTables.CommonGroupTable(TablePrefix);

        public DbTable CommonGroupListTable { get; } = ActivityReportTables.CommonGroupListTable(TablePrefix);

        public SQLiteActivityReportDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            // The report name, database type and file name are passed to the settings snapshot,
            // which builds the connection string from them.
            ConnectionString = appSettingsSnapshot.GetSQLiteConnectionString("ActivityReport",
                DatabaseTypes.Reporting,
                "CyveTorReports.db");

            ActivityTable = ActivityReportTables.ActivityTable(TablePrefix);
        }

        #region Activity

        /// <summary>
        /// Rewrites every mutable column of one activity, keyed by ReportId and ActivityId.
        /// SourceId is not in the set list, so it keeps the value it was inserted with.
        /// </summary>
        public string UpdateActivitySql()
        {
            return $"update {TablePrefix}Activity set Name = @Name, GroupId = @GroupId, CommonGroupId = @CommonGroupId, " +
                "GroupListId = @GroupListId, CommonGroupListId = @CommonGroupListId, IsActive = @IsActive, IsBillable = @IsBillable, StartLocalTime = @StartLocalTime, StartUtcTime = @StartUtcTime, EndLocalTime = @EndLocalTime, EndUtcTime = @EndUtcTime, Notes = @Notes, RelatedActivityId = @RelatedActivityId, CurrentChangeSequence = @CurrentChangeSequence,CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        /// <summary>
        /// Renames and re-flags every activity in one report that belongs to the given group list,
        /// not just a single row.
        /// </summary>
        public string UpdateActivityNamesSql()
        {
            return $"update {TablePrefix}Activity set Name = @Name, IsBillable = @IsBillable where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        /// <summary>
        /// Sets the common group id on all activities of one group within a report. This keeps
        /// activities in step after a group is mapped to a common id.
        /// </summary>
        public string UpdateActivityCommonGroupIdsSql()
        {
            return $"update {TablePrefix}Activity set CommonGroupId = @CommonGroupId where ReportId = @ReportId and GroupId = @GroupId";
        }

        /// <summary>
        /// Same as the group version, but for group lists and their common ids.
        /// </summary>
        public string UpdateActivityCommonGroupListIdsSql()
        {
            return $"update {TablePrefix}Activity set CommonGroupListId = @CommonGroupListId where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        /// <summary>
        /// Touches only the activity table; hour index rows are removed separately through
        /// DeleteActivityTimeByHourSql.
        /// </summary>
        public string DeleteActivitySql()
        {
            return $"delete from {TablePrefix}Activity where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        public string CollectActivityGarbageSql()
        {
            // The table name and key column are passed to the shared helper, which builds the
            // statement.
            return SQLiteReportDatabaseProviderHelper.CollectTableGarbageSql($"{TablePrefix}Activity", "ActivityId");
        }

        public string GetActivitySql()
        {
            return "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                $"CurrentChangeSequence, CurrentChangeRandomValue, Other from {TablePrefix}Activity " +
                "where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        public string GetActivitiesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime, bool? orderAscending)
        {
            // Duration() makes the span absolute, so swapped bounds still qualify. A span of 4
            // days takes the hour index branch; a span of 11 days, or any null bound, falls
            // through to the overlap query.
            if (fromTime!=null && toTime!=null && (toTime.Value.Subtract(fromTime.Value).Duration() <= TimeSpan.FromDays(10)))
            {
                // An activity that spans several hours has one index row per hour, so distinct
                // keeps it from being returned once per hour. An index row with no matching
                // activity still yields a row, with null activity columns, because of the left
                // join. Ascending order sorts by start time; descending order sorts by end time,
                // latest first.
                return "select a.ReportId, a.ActivityId, a.Name, a.GroupId, a.CommonGroupId, a.GroupListId, a.CommonGroupListId, a.IsActive, a.IsBillable, a.StartLocalTime, a.StartUtcTime, a.EndLocalTime, a.EndUtcTime, a.Notes, a.RelatedActivityId, a.SourceId, a.CurrentChangeSequence, a.CurrentChangeRandomValue, a.Other from ( " +
                           "    select distinct ReportId, ActivityId " +
                          $"    from {ActivityReportTables.GetActivityTimeTableName(TablePrefix)} ah " +
                          $"    where ah.ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                           "        and ah.Hour between @FromHour and @ToHour ) ah " +
                          $"left join {TablePrefix}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId " + (orderAscending.HasValue ? $"order by {(orderAscending.Value ? "StartLocalTime" : "EndLocalTime desc")}" : string.Empty);
            }

            // An activity is kept when it overlaps the window. Both bounds are strict, so an
            // activity that ends exactly at @FromTime, or starts exactly at @ToTime, is excluded.
            // A null bound drops only its own condition.
            return "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                $"CurrentChangeSequence, CurrentChangeRandomValue, Other from {TablePrefix}Activity " +
                $" where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                    (toTime != null ? "and StartLocalTime < @ToTime " : string.Empty) +
                    (fromTime != null ? "and EndLocalTime > @FromTime " : string.Empty) + (orderAscending.HasValue ? $"order by {(orderAscending.Value ? "StartLocalTime" : "EndLocalTime desc")}" : string.Empty);
        }

        public string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters)
        {
            return
                "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                $"CurrentChangeSequence, CurrentChangeRandomValue, Other from {TablePrefix}Activity " +
                " where ReportId = @ReportId " +
                    $"and ActivityId in ({string.Join(", ", activityIdParameters.Select(p => "@" + p))})";
        }

        public string GetActivitiesByGroupIdsSql(IEnumerable<string> groupIdParameters)
        {
            return
                "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                $"CurrentChangeSequence, CurrentChangeRandomValue, Other from {TablePrefix}Activity " +
                " where ReportId = @ReportId " +
                $"and GroupId in ({string.Join(", ", groupIdParameters.Select(p => "@" + p))})";
        }

        public string GetActivitiesByGroupListIdsSql(IEnumerable<string> groupListIdParameters)
        {
            return
                "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                $"CurrentChangeSequence, CurrentChangeRandomValue, Other from {TablePrefix}Activity " +
                " where ReportId = @ReportId " +
                $"and GroupListId in ({string.Join(", ", groupListIdParameters.Select(p => "@" + p))})";
        }

        /// <summary>
        /// Returns only the columns needed to lay out active time. Both bounds are required here,
        /// and the hour index is used only for spans of at most one day.
        /// </summary>
        public string GetActiveTimeActivitiesSql(IEnumerable<string> reportIdParameters, DateTime fromTime, DateTime toTime)
        {
            // The cut-off is one day here, against ten days in GetActivitiesSql. For example, a
            // span of 30 hours takes the overlap query below.
            if (toTime.Subtract(fromTime).Duration() <= TimeSpan.FromDays(1))
            {
                return
                    "select a.ReportId, a.Name, a.GroupListId, a.IsActive, a.StartLocalTime, a.EndLocalTime from ( " +
                    "    select distinct ReportId, ActivityId " +
                    $"    from {ActivityReportTables.GetActivityTimeTableName(TablePrefix)} ah " +
                    $"    where ah.ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                    "        and ah.Hour between @FromHour and @ToHour ) ah " +
                    $"left join {TablePrefix}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId ";
            }

            // Both time conditions are always present, unlike GetActivitiesSql, because fromTime
            // and toTime are not nullable.
            return
                "select ReportId, Name, GroupListId, IsActive, StartLocalTime, EndLocalTime " +
                $"from {TablePrefix}Activity " +
                $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                "and StartLocalTime < @ToTime and EndLocalTime > @FromTime ";
        }

        /// <summary>
        /// Yields one row per report with its earliest start and latest end local time. When
        /// onlyActive is set, only rows with IsActive = 1 are considered.
        /// </summary>
        public string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters, bool onlyActive)
        {
            return
                $"select ReportId, Min(StartLocalTime) as MinLocalTime, Max(EndLocalTime) as MaxLocalTime from {TablePrefix}Activity " +
                $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                (onlyActive ? "and IsActive = 1 " : string.Empty) +
                "group by ReportId";
        }

        public string GetFirstLastActivitiesFromTagsSql(IEnumerable<string> reportIdParameters, IEnumerable<string> commonIdParameters, bool inverse)
        {
            // A null commonIdParameters adds no filter. Otherwise inverse switches the filter to
            // "not in", so it yields the bounds of activities outside the given common group
            // lists.
            var inverseText = commonIdParameters != null ? $"and CommonGroupListId {(inverse ? "not " : "")} in ({string.Join(",", commonIdParameters.Select(p => "@" + p))}) " : string.Empty;

            return
                $"select ReportId, Min(StartLocalTime) as MinLocalTime, Max(EndLocalTime) as MaxLocalTime from {TablePrefix}Activity " +
                $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                inverseText +
                "group by ReportId";
        }

        /// <summary>
        /// Feeds time totals by group. Like GetActivitiesSql, it takes the hour index branch only
        /// when both bounds are set and at most one day apart.
        /// </summary>
        public string GetActivityTimesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime)
        {
            if (fromTime != null && toTime != null && (toTime.Value.Subtract(fromTime.Value).Duration() <= TimeSpan.FromDays(1)))
            {
                return
                    "select a.ReportId, a.GroupId, a.CommonGroupId, a.IsActive, a.StartLocalTime, a.StartUtcTime, a.EndLocalTime, a.EndUtcTime from ( " +
                    "    select distinct ReportId, ActivityId " +
                    $"    from {ActivityReportTables.GetActivityTimeTableName(TablePrefix)} ah " +
                    $"    where ah.ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                    "        and ah.Hour between @FromHour and @ToHour ) ah " +
                    $"left join {TablePrefix}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId ";
            }

            return
                "select ReportId, GroupId, CommonGroupId, IsActive, " +
                $"StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime from {TablePrefix}Activity " +
                $" where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                (toTime != null ? "and StartLocalTime < @ToTime " : string.Empty) +
                (fromTime != null ? "and EndLocalTime > @FromTime " : string.Empty);
        }

        /// <summary>
        /// Grouping includes Name and Notes, so a group list whose activities carry two different
        /// names yields two rows, each with its own highest CurrentChangeSequence.
        /// </summary>
        public string GetLatestGroupListSql(IEnumerable<string> reportIdParameters)
        {
            return
                "select ReportId,GroupListId, Name, Notes, Max(CurrentChangeSequence) as LatestChange " +
                $"from {TablePrefix}Activity " +
                $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
                "group by ReportId, GroupListId, Name, Notes";
        }

        public string GetUsedGroupListIdsSql()
        {
            // Lists each group list id used by the report's activities once.
            return "select distinct GroupListId from " + TablePrefix + "Activity " +
                   " where ReportId = @ReportId " ;
        }

        #endregion

        #region ActivityTimeByHour

        /// <summary>
        /// Describes the per-hour index that the short-window activity queries join through.
        /// </summary>
        public DbTable ActivityTimeTableByHour()
        {
            return ActivityReportTables.ActivityTimeTable(TablePrefix);
        }

        public string DeleteActivityTimeByHourSql(int? queryIndex)
        {
            return "delete from " + ActivityReportTables.GetActivityTimeTableName(TablePrefix) + " " +
                   "where " +
                   $"ReportId = @ReportId{queryIndex} and " +
                   $"Hour = @Hour{queryIndex} and " +
                   $"ActivityId = @ActivityId{queryIndex}";
        }

        #endregion

        #region CommonGroup

        public string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters)
        {
            return
                $"select CommonId, KeyHash from {TablePrefix}CommonGroup " +
                "where ReportGroupType = @ReportGroupType and " +
                $"KeyHash in ({string.Join(",", keyHashParameters.Select(p => "@" + p))})";
        }

        /// <summary>
        /// Uses the same queryIndex suffixing as DeleteActivityTimeByHourSql. Key is bracket-quoted
        /// because KEY is an SQL keyword.
        /// </summary>
        public string UpdateCommonGroupSql(int? queryIndex)
        {
            return
                $"update {TablePrefix}CommonGroup set ReportGroupType = @ReportGroupType{queryIndex}, KeyHash = @KeyHash{queryIndex}, " +
                $"GroupType = @GroupType{queryIndex}, [Key] = @Key{queryIndex}, Name = @Name{queryIndex}, Color = @Color{queryIndex}, " +
                $"Icon16 = @Icon16{queryIndex}, Icon32 = @Icon32{queryIndex}, IsBillable = @IsBillable{queryIndex}, UpperKey = @UpperKey{queryIndex} " +
                $"where CommonId = @CommonId{queryIndex}";
        }

        /// <summary>
        /// Deletes common groups that no Group row still refers to by the same ReportGroupType and
        /// KeyHash. With the left join, an unmatched row has a null gtg.ReportGroupType, and that
        /// is the test.
        /// </summary>
        public string ColllectCommonGroupGarbageSql()
        {
            return $"delete from {TablePrefix}CommonGroup where CommonId in " +
                   $"(select dg.CommonId from {TablePrefix}CommonGroup dg " +
                   $"left join {TablePrefix}Group gtg on dg.ReportGroupType = gtg.ReportGroupType and dg.KeyHash = gtg.KeyHash " +
                   "where gtg.ReportGroupType is null)";
        }

        #endregion

        #region CommonGroupList

        /// <summary>
        /// The group-list counterpart of GetCommonGroupIdsSql, with the same single-type filter.
        /// </summary>
        public string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters)
        {
            return
                $"select CommonId, KeyHash from {TablePrefix}CommonGroupList " +
                "where ReportGroupType = @ReportGroupType and " +
                $"KeyHash in ({string.Join(",", keyHashParameters.Select(p => "@" + p))})";
        }

        public string GetCommonGroupListIdMapSql()
        {
            // Names the table literally as Ar_GroupList; TablePrefix does not feed into this
            // statement.
            return
                "select CommonId, GroupListId from Ar_GroupList " +
                "where ReportId = @ReportId ";
        }

        /// <summary>
        /// Counts the activities in one report per group list; a group list with no activities gets
        /// no row.
        /// </summary>
        public string GetGroupListUsageCountSql()
        {
            return
                "select GroupListId, count(*) " +
                $"from {TablePrefix}Activity " +
                "where ReportId = @ReportId group by GroupListId";
        }

        public string GetCommonGroupListUsageTimeSummarySql()
        {
            // Gives each common group list's latest day-table Hour and its total seconds within
            // one report.
            return $"select CommonId, max(Hour), sum(TotalSeconds) from {TablePrefix}TagListByDay where ReportId = @ReportId group by CommonId";
        }

        public string UpdateCommonGroupListSql()
        {
            return $"update {TablePrefix}CommonGroupList set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, " +
                   $"[Key] = @Key, Name = @Name, Color = @Color, IsBillable = @IsBillable, UpperKey = @UpperKey where CommonId = @CommonId";
        }

        /// <summary>
        /// Same anti-join as ColllectCommonGroupGarbageSql, with GroupList rows as the references
        /// that keep a common group list alive.
        /// </summary>
        public string CollectCommonGroupListGarbageSql()
        {
            return $"delete from {TablePrefix}CommonGroupList where CommonId in " +
                   $"(select dgl.CommonId from {TablePrefix}CommonGroupList dgl " +
                   $"left join {TablePrefix}GroupList gtgl on dgl.ReportGroupType = gtgl.ReportGroupType and dgl.KeyHash = gtgl.KeyHash " +
                   "where gtgl.ReportGroupType is null)";
        }

        #endregion

        #region GroupTime*

        /// <summary>
        /// The table layout depends on both the time grouping in the rule and the report group
        /// type, so each pair maps to its own table.
        /// </summary>
        public DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return ActivityReportTables.GroupTimeTable(TablePrefix, timeTableRule, reportGroupType);
        }

        public string GetGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters)
        {
            return
                $"select Hour, CommonId, TotalSeconds{GetDayOfWeekColumn(timeTableRule)} " +
                $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                $"where ReportId = @ReportId {GetDayOfWeekCondition(timeTableRule, "@")} " +
                "and Hour in (" + string.Join(",", hourParameters.Select(p => "@" + p)) + ")";
        }

        public string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return
                $"select gto.Hour, gto.TotalSeconds, gtn.TotalSeconds{GetDayOfWeekColumn(timeTableRule, "gto.")} " +
                $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} gto " +
                $"join {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} gtn " +
                $"on gto.ReportId = gtn.ReportId and gto.Hour = gtn.Hour { GetDayOfWeekCondition(timeTableRule, "gto.", "gtn.")} " +
                "where gto.ReportId = @ReportId and gto.CommonId = @OldCommonId and gtn.CommonId = @NewCommonId";
        }

        /// <summary>
        /// Every value is written into the text rather than bound. Hour is formatted as invariant
        /// "yyyy-MM-dd HH:mm:ss" to match the stored text. The day-of-week condition comes from the
        /// dayOfWeek argument alone, so a null adds nothing whatever the rule says.
        /// </summary>
        public DbQuery UpdateGroupTimeQuery(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int totalSeconds, int reportId, DateTime hour, int? dayOfWeek, int commonId)
        {
            return DbQuery.Create(
                $"update {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} set TotalSeconds = {totalSeconds} " +
                $"where ReportId = {reportId} and  " +
                $"Hour = '{hour.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}' {GetDayOfWeekCondition(dayOfWeek)} and " +
                $"CommonId = {commonId}"
            );
        }

        public string DeleteGroupTimeSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int? queryIndex)
        {
            return
                $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                $"where ReportId = @ReportId{queryIndex} and " +
                $"Hour = @Hour{queryIndex} {GetDayOfWeekCondition(timeTableRule, "@", "", queryIndex?.ToString())} and " +
                $"CommonId = @CommonId{queryIndex}";
        }

        /// <summary>
        /// Removes every hour of one common id in one report from the chosen time table.
        /// </summary>
        public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} where ReportId = @ReportId and CommonId = @CommonId";
        }

        public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters)
        {
            return $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} where ReportId = @ReportId and Hour in ({string.Join(",", hourParameters.Select(p => "@" + p))}) " +
                $"{GetDayOfWeekCondition(timeTableRule, "@")} and CommonId = @CommonId";
        }

        public string CopyGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte oldReportGroupType, byte newReportGroupType)
        {
            return $"insert into {GetGroupTimeTableName(timeTableRule.TimeGrouping, newReportGroupType)}" +
                   $"(ReportId, Hour{GetDayOfWeekColumn(timeTableRule)}, CommonId, TotalSeconds)" +
                   $"select ReportId, Hour{GetDayOfWeekColumn(timeTableRule)}, @NewCommonId, TotalSeconds " +
                   $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, oldReportGroupType)} " +
                   "where ReportId = @ReportId and CommonId = @OldCommonId";
        }

        /// <summary>
        /// Re-points rows in place within one table. GetGroupTimeDuplicatesSql finds the hours
        /// where the new id already has rows.
        /// </summary>
        public string MoveGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return $"update {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                   "set CommonId = @NewCommonId where ReportId = @ReportId and CommonId = @OldCommonId";
        }

        public string CollectTimeGarbageSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            // Passes Hour as the column for the helper to work on, rather than an id column.
            return SQLiteReportDatabaseProviderHelper.CollectTableGarbageSql(GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType), "Hour");
        }

        #endregion

        #region Queries

        public string GetCommonGroupListSql(IEnumerable<string> keyStartParameters)
        {
            return $"select CommonId, ReportGroupType, KeyHash, [Key], Name, Color, IsBillable from {TablePrefix}CommonGroupList " +
                   "where ReportGroupType = @ReportGroupType and " +
                   $"({string.Join(" or ", keyStartParameters.Select(p => $"UpperKey like @{p}"))})";
        }

        public string GetCommonGroupListSql(IEnumerable<int> commonIds)
        {
            // The integer ids are written straight into the in list.
            return $"select CommonId, ReportGroupType, KeyHash, [Key], Name, Color,IsBillable from {TablePrefix}CommonGroupList " +
                   $"where CommonId in ({string.Join(", ", commonIds)})";
        }

        /// <summary>
        /// hourQueryByTable needs at least one entry, otherwise the derived table has no body.
        /// selectColumn is added to each branch and groupByColumn to the outer grouping, so one has
        /// to name a column the other produces.
        /// </summary>
        public string GetQueryTimesSql(int[] reportIds, string selectColumn, string groupByColumn,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            int[] commonIds, int[] hoursOfDay, DayOfWeek[] daysOfWeek, int shiftDayStart)
        {
            var query = new StringBuilder();

            // CommonId is always grouped on, so with no extra column the result has one row per
            // common id.
            var groupByText = string.IsNullOrEmpty(groupByColumn) ? "CommonId" : $"CommonId, {groupByColumn}";
            query.AppendLine($"select sum(TotalSeconds) TotalSeconds, {groupByText}");
            query.AppendLine("from (");

            // The flag writes "union all" only between branches. Union all is needed because
            // identical rows from two tables must both count in the sum, and plain union would
            // merge them.
            var first = true;
            foreach (var hourQuery in hourQueryByTable)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    query.AppendLine("union all");
                }

                // The key's HourSign text is put directly before TotalSeconds in this branch's
                // select list.
                query.AppendLine($"select ReportId, CommonId, {hourQuery.Key.HourSign}TotalSeconds");

                if (!string.IsNullOrEmpty(selectColumn))
                {
                    query.Append($", {selectColumn}");
                }

                // The table name is TagListBy followed by the grouping enum's name. Here the where
                // keyword is written by this method, while the other union builders pass true and
                // add the helper's text straight after their from clause.
                query.AppendLine($" from {TablePrefix}TagListBy{hourQuery.Key.TimeGrouping} where ");

                // Null filters are dropped and the rest are put in parentheses before being joined
                // with and, so an "or" inside one condition cannot spread into the others.
                var filters = new[]
                {
                    HourConditionBuilder.GetHourConditions(hourQuery.Value, false),
                    GetHourOfDaySql(hoursOfDay),
                    GetDayOfWeekSql(daysOfWeek, shiftDayStart)
                };
                query.AppendLine(string.Join(" and ", filters.Where(f => f != null).Select(f => $"({f})")));
            }

            // The report filter is applied to the combined rows rather than inside each branch.
            query.AppendLine($") t where ReportId in ({string.Join(",", reportIds)})");

            if (commonIds != null)
            {
                query.AppendLine($" and CommonId in ({string.Join(",", commonIds)})");
            }

            query.AppendLine($"group by {groupByText}");
            return query.ToString();
        }

        public string GetHourOfDayColumnSql(int shiftDayStart)
        {
            // Subtracts shiftDayStart hours before taking the hour. With a shift of 4, an Hour of
            // 03:00 becomes 23 of the previous day. The column is aliased Date.
            return $"cast(strftime('%H',datetime(Hour,'{-shiftDayStart} hours')) as integer) Date";
        }

        public string GetHourOfDaySql(int[] hoursOfDay)
        {
            // A null hoursOfDay gives null, which callers drop from their filter lists. Hours are
            // compared with the stored Hour, without any shift.
            return hoursOfDay != null ? $"cast(strftime('%H',Hour) as integer) in ({string.Join(",", hoursOfDay)})" : null;
        }

        public string GetDayOfWeekSql(DayOfWeek[] daysOfWeek, int shiftDayStart)
        {
            // DayOfWeek casts to 0 for Sunday through 6 for Saturday, the same numbering as
            // SQLite's %w. The shift is applied first, so with a shift of 4 a Monday 02:00 counts
            // as Sunday.
            return daysOfWeek != null ? $"cast(strftime('%w', datetime(Hour, '{-shiftDayStart} hours')) as integer) in ({string.Join(",", daysOfWeek.Cast<int>())})" : null;
        }

        /// <summary>
        /// Returns an SQL expression that maps the time column to the first date of its day, week,
        /// month or year, after moving it back by shiftDayStart hours.
        /// </summary>
        public string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int shiftDayStart)
        {
            switch (dateType)
            {
                case GroupByTime.Day:
                    // With a shift of 6, a 05:00 hour is counted under the previous date.
                    return $"date({hourColumn}, '{-shiftDayStart} hours')";

                case GroupByTime.Week:
                    // Going back 6 days and then forward to the next day whose weekday number
                    // matches firstDayOfWeek lands on the most recent week start on or before the
                    // date. For example, with Monday as the first day, a Wednesday goes back to
                    // the Thursday before and forward to Monday.
                    return $"date({hourColumn},'-6 days', '{-shiftDayStart} hours','weekday {(int)firstDayOfWeek}')";

                case GroupByTime.Month:
                    // Rebuilds the date as year, month and "01" from the shifted time, giving the
                    // first day of the month.
                    return $"date(strftime('%Y', datetime({hourColumn}, '{-shiftDayStart} hours'))||'-'||strftime('%m', datetime({hourColumn}, '{-shiftDayStart} hours'))||'-01')";

                case GroupByTime.Year:
                    // Uses only the shifted year, giving the first of January of that year.
                    return $"date(strftime('%Y', datetime({hourColumn}, '{-shiftDayStart} hours'))||'-01-01')";

                default:
                    throw new ArgumentOutOfRangeException(nameof(dateType));
            }
        }

        public string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType)
        {
            // Key hashes are written as SQL string literals with single quotes doubled. A null
            // hash prints as empty text, so it becomes ''.
            return
                "select CommonId, ReportGroupType, KeyHash, GroupType, [Key], Name, Color, Icon16, Icon32, IsBillable " +
                $"from {TablePrefix}CommonGroup " +
                $"where KeyHash in ({string.Join(", ", keyHashBatch.Select(h => $"'{h?.Replace("'", "''")}'"))}) " +
                $"and ReportGroupType = {reportGroupType}";
        }

        /// <summary>
        /// Totals all matching seconds into a single row. Weekday, hour-of-day and report filters
        /// are applied to the combined rows through GetQueryFilters.
        /// </summary>
        public string GetTotalHoursSql(int[] reportIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart)
        {
            var query = new StringBuilder();
            query.AppendLine("select sum(TotalSeconds) TotalSeconds from (");

            var first = true;
            foreach (var hourQuery in hourQueryByTable)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    query.AppendLine("union all");
                }

                query.AppendLine($"select ReportId, Hour, {hourQuery.Key.HourSign}TotalSeconds");
                query.AppendLine($"from {GetGroupTimeTableName(hourQuery.Key.TimeGrouping, reportGroupType)}");
                query.AppendLine(HourConditionBuilder.GetHourConditions(hourQuery.Value, true));
            }

            query.AppendLine(") t where ");
            query.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, shiftDayStart));

            return query.ToString();
        }

        /// <summary>
        /// Same union as GetTotalHoursSql, but summed per CommonId and sorted from the largest
        /// total down.
        /// </summary>
        public string GetTopGroupsSql(int[] reportIds, byte reportGroupType, int? maxResultCount, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart)
        {
            var query = new StringBuilder();
            query.AppendLine("select CommonId, sum(TotalSeconds) TotalSeconds from (");

            var first = true;
            foreach (var hourQuery in hourQueryByTable)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    query.AppendLine("union all");
                }

                query.AppendLine($"select ReportId, Hour, CommonId, {hourQuery.Key.HourSign}TotalSeconds");
                query.AppendLine($"from {GetGroupTimeTableName(hourQuery.Key.TimeGrouping, reportGroupType)}");
                query.AppendLine(HourConditionBuilder.GetHourConditions(hourQuery.Value, true));
            }

            query.AppendLine(") t where ");
            query.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, shiftDayStart));

            query.AppendLine("group by CommonId");
            query.AppendLine("order by TotalSeconds desc");

            // A null maxResultCount leaves out the limit clause and returns every group.
            if (maxResultCount != null)
            {
                query.AppendLine($"limit {maxResultCount}");
            }

            return query.ToString();
        }

        /// <summary>
        /// For reportIds [1, 2], no weekdays and hours [9, 10], this gives "(ReportId in (1,2)) and
        /// (cast(strftime('%H',Hour) as integer) in (9,10))".
        /// </summary>
        private string GetQueryFilters(DayOfWeek[] daysOfWeek, int[] hoursOfDay, int[] reportIds, int shiftDayStart)
        {
            var filters = new[]
            {
                $"ReportId in ({string.Join(",", reportIds)})",
                GetDayOfWeekSql(daysOfWeek, shiftDayStart),
                GetHourOfDaySql(hoursOfDay)
            };
            return string.Join(" and ", filters.Where(f => f != null).Select(f => $"({f})"));
        }

        public string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds)
        {
            // Looks common groups up by id rather than by type and hash, with the ids written
            // straight into the text.
            return
                $"select CommonId, ReportGroupType, KeyHash, GroupType, [Key], Name, Color, Icon16, Icon32,IsBillable " +
                $"from {TablePrefix}CommonGroup " +
                $"where CommonId in ({string.Join(", ", commonIds)})";
        }

        private string GetGroupTimeTableName(ActivityReportTimeGrouping timeGrouping, byte reportGroupType)
        {
            // Every time-table query goes through this, so all table names come from the same rule
            // in ActivityReportTables.
            return ActivityReportTables.GetGroupTimeTableName(TablePrefix, timeGrouping, reportGroupType);
        }


        public string GetGroupReportCommonGroupSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            var query = new StringBuilder();
            query.AppendLine($"select CommonId, ReportGroupType, KeyHash from {TablePrefix}CommonGroup ");
            // Adds one "ReportGroupType = k and KeyHash in (...)" term per dictionary entry and
            // joins them with or. Because and binds tighter than or, each type stays paired with
            // its own hashes, as in "ReportGroupType = 1 and KeyHash in ('a') or ReportGroupType =
            // 2 and KeyHash in ('b','c')". An empty dictionary leaves the where clause with no
            // condition.
            query.AppendLine($"where {string.Join(" or ", keyHashesByGroupType.Select(x => $"ReportGroupType = {x.Key} and KeyHash in ({string.Join(",", x.Value.Select(kh => $"'{kh?.Replace("'", "''")}'"))})"))}");
            return query.ToString();
        }

        public string GetGroupReportCommonGroupListSql(Dictionary<byte, HashSet<string>> keyHashesByGroupType)
        {
            var query = new StringBuilder();
            query.AppendLine($"select CommonId, ReportGroupType, KeyHash from {TablePrefix}CommonGroupList ");
            // Same shape as GetGroupReportCommonGroupSql, but against the common group-list table.
            query.AppendLine($"where {string.Join(" or ", keyHashesByGroupType.Select(x => $"ReportGroupType = {x.Key} and KeyHash in ({string.Join(",", x.Value.Select(kh => $"'{kh?.Replace("'", "''")}'"))})"))}");
            return query.ToString();
        }

        /// <summary>
        /// Gives one total per report. A null commonIds drops the common id filter, so every group
        /// counts.
        /// </summary>
        public string GetTotalSecondsByReportIdsSql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart)
        {
            var query = new StringBuilder();
            query.AppendLine("select ReportId, sum(TotalSeconds) TotalSeconds");
            query.AppendLine("from (");

            var first = true;
            foreach (var hourQuery in hourQueryByTable)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    query.AppendLine("union all");
                }

                query.AppendLine($"select ReportId, Hour, CommonId, {hourQuery.Key.HourSign}TotalSeconds");
                query.AppendLine($"from {GetGroupTimeTableName(hourQuery.Key.TimeGrouping, reportGroupType)}");
                query.AppendLine(HourConditionBuilder.GetHourConditions(hourQuery.Value, true));
            }

            query.AppendLine(") t where ");

            var filters = new[]
            {
                $"ReportId in ({string.Join(",", reportIds)})",
                commonIds != null ? $"CommonId in ({string.Join(",", commonIds)})" : null,
                GetDayOfWeekSql(daysOfWeek, shiftDayStart),
                GetHourOfDaySql(hoursOfDay)
            };
            query.AppendLine(string.Join(" and ", filters.Where(f => f != null).Select(f => $"({f})")));
            query.AppendLine("group by ReportId");
            return query.ToString();
        }

        /// <summary>
        /// No weekday or hour-of-day filter applies here. Rows for the same report and Hour coming
        /// from different branches are added into one total.
        /// </summary>
        public string GetTotalSecondsByReportHourSql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable)
        {
            var query = new StringBuilder();
            query.AppendLine("select ReportId, Hour, sum(TotalSeconds) TotalSeconds");
            query.AppendLine("from (");

            var first = true;
            foreach (var hourQuery in hourQueryByTable)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    query.AppendLine("union all");
                }

                query.AppendLine($"select ReportId, Hour, CommonId, {hourQuery.Key.HourSign}TotalSeconds");
                query.AppendLine($"from {GetGroupTimeTableName(hourQuery.Key.TimeGrouping, reportGroupType)}");
                query.AppendLine(HourConditionBuilder.GetHourConditions(hourQuery.Value, true));
            }

            query.AppendLine(") t where ");

            var filters = new[]
            {
                $"ReportId in ({string.Join(",", reportIds)})",
                commonIds != null ? $"CommonId in ({string.Join(",", commonIds)})" : null,
            };
            query.AppendLine(string.Join(" and ", filters.Where(f => f != null).Select(f => $"({f})")));
            query.AppendLine("group by ReportId, Hour");
            return query.ToString();
        }

        /// <summary>
        /// Day is computed inside each branch with GetDateSql, so the outer query can group on it.
        /// Rows from all listed reports are merged per CommonId and Day, and only the hour-of-day
        /// filter is applied on top, not the weekday filter.
        /// </summary>
        public string GetTotalSecondsByReportDaySql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, GroupByTime dateType, DayOfWeek firstDayOfWeek, int[] hoursOfDay, int shiftDayStart)
        {
            var query = new StringBuilder();
            query.AppendLine("select CommonId, Day, sum(TotalSeconds) TotalSeconds");
            query.AppendLine("from (");

            var first = true;
            foreach (var hourQuery in hourQueryByTable)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    query.AppendLine("union all");
                }

                query.AppendLine(
                    $"select ReportId, CommonId, {GetDateSql("Hour", dateType, firstDayOfWeek, shiftDayStart)} Day, {hourQuery.Key.HourSign}TotalSeconds, Hour");
                query.AppendLine($"from {GetGroupTimeTableName(hourQuery.Key.TimeGrouping, reportGroupType)}");
                query.AppendLine(HourConditionBuilder.GetHourConditions(hourQuery.Value, true));
            }

            query.AppendLine(") t where ");

            var filters = new[]
            {
                $"ReportId in ({string.Join(",", reportIds)})",
                commonIds != null ? $"CommonId in ({string.Join(",", commonIds)})" : null,
                GetHourOfDaySql(hoursOfDay)
            };
            query.AppendLine(string.Join(" and ", filters.Where(f => f != null).Select(f => $"({f})")));
            query.AppendLine("group by CommonId, Day");
            return query.ToString();
        }

        #endregion

        private string GetDayOfWeekColumn(ActivityReportTimeTableRule timeTableRule, string columnPrefix = "")
        {
            // Adds a leading comma so the result can follow a column list directly; for example,
            // the "gto." prefix gives ", gto.DayOfWeek". It is empty text when the rule's table
            // has no DayOfWeek column.
            return timeTableRule.ContainsDayOfWeekColumn ? $", {columnPrefix}DayOfWeek" : "";
        }

        private string GetDayOfWeekCondition(ActivityReportTimeTableRule timeTableRule, string columnPrefix1, string columnPrefix2 = "", string columnPostfix1 = "")
        {
            // Gives "and <prefix1>DayOfWeek<postfix1> = <prefix2>DayOfWeek". With "@" it compares
            // a parameter to the column; with "gto." and "gtn." it joins two aliases.
            return timeTableRule.ContainsDayOfWeekColumn ? $"and {columnPrefix1}DayOfWeek{columnPostfix1} = {columnPrefix2}DayOfWeek" : "";
        }

        private string GetDayOfWeekCondition(int? dayOfWeek)
        {
            // Writes the weekday number into the text, as in "and DayOfWeek = 2"; a null adds
            // nothing.
            return dayOfWeek != null ? $"and DayOfWeek = {dayOfWeek}" : "";
        }
    }
}
