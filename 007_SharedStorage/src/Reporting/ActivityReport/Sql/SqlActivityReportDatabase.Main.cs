using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.Reporting.CategoryReporting.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.EnvironmentReporting.Sql;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.Reporting.Sql;
using Shared.Storage.Reporting.TeamReporting.Sql;
using Shared.Storage.Reporting.UserReporting.Sql;
using Shared.Storage.Sequences;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase
    {
        private readonly ISqlDatabase _database;
        private readonly ISqlActivityReportDatabaseProvider _activityDatabaseProvider;
        private readonly ISqlEntityReportDatabaseProvider _entityDatabaseProvider;
        private readonly SqlReportingDatabase _reportingDatabase;
        private readonly SqlActivityReportCache _cache;

        /// <summary>
        /// Reports are numbered by the reporting database's documents and queries build their own
        /// hour ranges, so the sequence and common queries are not kept; nothing reads environment,
        /// user, team or category reports, so their providers and the document database are not kept.
        /// </summary>
        public SqlActivityReportDatabase(
            ISqlDatabaseProvider databaseProvider,
            ISqlActivityReportDatabaseProvider activityDatabaseProvider,
            ISqlEntityReportDatabaseProvider entityDatabaseProvider,
            ISqlEnvironmentReportDatabaseProvider environmentDatabaseProvider,
            ISqlUserReportDatabaseProvider userDatabaseProvider,
            ISqlTeamReportDatabaseProvider teamDatabaseProvider,
            ISqlCategoryReportDatabaseProvider categoryDatabaseProvider,
            ISqlSequence sequence,
            SqlReportingDatabase reportingDatabase,
            SqlDocumentDatabase documentDatabase,
            SqlEntityReportCache entityReportCache,
            SqlActivityReportCache cache,
            CommonReportingQueries commonReportingQueries)
        {
            _database = databaseProvider.GetDatabase(activityDatabaseProvider.ConnectionString);
            _activityDatabaseProvider = activityDatabaseProvider;
            _entityDatabaseProvider = entityDatabaseProvider;
            _reportingDatabase = reportingDatabase;
            _cache = cache;
            _entityReportDatabase = new SqlEntityReportDatabase(_database, entityDatabaseProvider, entityReportCache,
                (connection, timelinePublishKey, ct) => GetReportIdAsync(connection, timelinePublishKey, ct));
        }

        private readonly SqlEntityReportDatabase _entityReportDatabase;

        public IEntityReportDatabase EntityReportDatabase => _entityReportDatabase;

        #region Reports

        public async Task<Report[]> GetReportsAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return (await _reportingDatabase.GetReportsAsync(connection, ReportName, cancellationToken).ConfigureAwait(false)).Select(r => r.Report).ToArray();
            }
        }

        public async Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return (await _reportingDatabase.GetReportAsync(connection, ReportName, timelinePublishKey, cancellationToken).ConfigureAwait(false))?.Report;
            }
        }

        public async Task<Report> UpdateReportAsync(ActivityReportUpdate update, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var stored = await _reportingDatabase.GetReportAsync(transaction, ReportName, update.Report.TimelinePublishKey, cancellationToken).ConfigureAwait(false);
                if (!Equals(stored?.Report.Timestamp, update.Report.Timestamp))
                    throw new DBConcurrencyException($"Report '{ReportName}' of timeline '{update.Report.TimelinePublishKey}' has changed since it was read.");

                var saved = await _reportingDatabase.UpdateReportAsync(transaction, update.NewSubscriptionPosition, DateTime.UtcNow, update.Report.SubscriptionKey,
                    ReportName, update.Report.TimelinePublishKey, update.Report.TimelineKey, update.Report.Timestamp, cancellationToken).ConfigureAwait(false);
                var reportId = saved.ReportId;

                await UpdateTimelineAsync(transaction, reportId, update.Timeline, cancellationToken).ConfigureAwait(false);
                await UpdateFoldersAsync(transaction, reportId, update, cancellationToken).ConfigureAwait(false);
                // Times go first, under the common ids the deltas name; moving times of renamed
                // groups below then carries them along.
                await UpdateActivityGroupTimesAsync(transaction, reportId, update, cancellationToken).ConfigureAwait(false);
                await UpdateGroupTimesAsync(transaction, reportId, update, cancellationToken).ConfigureAwait(false);
                await UpdateGroupsAsync(transaction, reportId, update, cancellationToken).ConfigureAwait(false);
                await UpdateGroupListsAsync(transaction, reportId, update, cancellationToken).ConfigureAwait(false);
                await UpdateActivitiesAsync(transaction, reportId, update, cancellationToken).ConfigureAwait(false);

                transaction.Commit();
                _entityReportDatabase.ClearCache(reportId);
                return saved.Report;
            }
        }

        public async Task DeleteReportAsync(string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                await _reportingDatabase.MarkReportDeletedAsync(transaction, DateTime.UtcNow, ReportName, timelinePublishKey, timestamp, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Empties the tables of reports marked for deletion, batch by batch, then drops the reports
        /// and the common groups nothing uses any more.
        /// </summary>
        public async Task CollectGarbageAsync(CancellationToken cancellationToken)
        {
            SqlReport[] reports;
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                reports = await _reportingDatabase.GetReportsMarkedForDeletionAsync(connection, ReportName, cancellationToken).ConfigureAwait(false);
            }

            var garbageSqls = new List<string>
            {
                _activityDatabaseProvider.CollectActivityGarbageSql(),
                _entityDatabaseProvider.CollectFolderGarbageSql(),
                _entityDatabaseProvider.CollectGroupGarbageSql(),
                _entityDatabaseProvider.CollectGroupListGarbageSql(),
                _entityDatabaseProvider.CollectGroupListItemGarbageSql(),
                _entityDatabaseProvider.CollectTimelineGarbageSql()
            };
            foreach (var rule in ActivityReportTimeTableRules.All)
                foreach (var groupType in GroupTimeTypes)
                    garbageSqls.Add(_activityDatabaseProvider.CollectTimeGarbageSql(rule, groupType));
            garbageSqls.Add(SqlHourGarbage());

            foreach (var report in reports)
            {
                foreach (var sql in garbageSqls)
                {
                    int deleted;
                    do
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                        {
                            deleted = await transaction.ExecuteNonQueryAsync(sql, new[] { DbQueryParameter.Create("ReportId", report.ReportId) }, cancellationToken).ConfigureAwait(false);
                            transaction.Commit();
                        }
                    } while (deleted > 0);
                }

                using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                {
                    await _reportingDatabase.DeleteReportAsync(transaction, ReportName, report.Report.TimelinePublishKey, report.Report.Timestamp, cancellationToken).ConfigureAwait(false);
                    transaction.Commit();
                }
            }

            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.ColllectCommonGroupGarbageSql(), cancellationToken).ConfigureAwait(false);
                await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.CollectCommonGroupListGarbageSql(), cancellationToken).ConfigureAwait(false);
                transaction.Commit();
            }
            ClearCache();
        }

        private string SqlHourGarbage()
        {
            var table = ActivityReportTables.GetActivityTimeTableName(SqlTablePrefix);
            return $"delete from {table} where ReportId = @ReportId and ActivityId in (select ActivityId from {table} where ReportId = @ReportId limit 1000)";
        }

        private string SqlTablePrefix => _activityDatabaseProvider.ActivityTable.Name.Substring(0, _activityDatabaseProvider.ActivityTable.Name.Length - "Activity".Length);

        public void ClearCache()
        {
            _cache.EnableCache(true);
            _entityReportDatabase.ClearCache(null);
        }

        private static readonly byte[] GroupTimeTypes = ((ReportGroupType[])Enum.GetValues(typeof(ReportGroupType))).Select(t => (byte)t).Concat(new[] { ActivityReportTables.GroupListTimeType }).ToArray();

        #endregion

        #region Writing

        private async Task UpdateTimelineAsync(IDatabaseTransaction transaction, int reportId, ReportTimeline timeline, CancellationToken cancellationToken)
        {
            var parameters = new[]
            {
                DbQueryParameter.Create("ReportId", reportId),
                DbQueryParameter.Create("TimelineKey", timeline.TimelineKey),
                DbQueryParameter.Create("PublishKey", timeline.PublishKey),
                DbQueryParameter.Create("Name", timeline.Name),
                DbQueryParameter.Create("SchemaName", timeline.SchemaName),
                DbQueryParameter.Create("SchemaVersion", timeline.SchemaVersion?.ToString()),
                DbQueryParameter.Create("BaseSchemaName", timeline.BaseSchemaName),
                DbQueryParameter.Create("BaseSchemaVersion", timeline.BaseSchemaVersion?.ToString()),
                DbQueryParameter.Create("OwnerId", timeline.OwnerId),
                DbQueryParameter.Create("EnvironmentId", timeline.EnvironmentId),
                DbQueryParameter.Create("Other", SerializeOther(timeline.Other))
            };
            if (await transaction.ExecuteNonQueryAsync(_entityDatabaseProvider.UpdateTimelineSql(), parameters, cancellationToken).ConfigureAwait(false) == 0)
                await transaction.ExecuteNonQueryAsync(_entityDatabaseProvider.CreateTimelineSql(), parameters, cancellationToken).ConfigureAwait(false);
        }

        private async Task UpdateFoldersAsync(IDatabaseTransaction transaction, int reportId, ActivityReportUpdate update, CancellationToken cancellationToken)
        {
            foreach (var folderId in update.DeletedFolderIds)
            {
                await transaction.ExecuteNonQueryAsync(_entityDatabaseProvider.DeleteFolderSql(),
                    new[] { DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("FolderId", folderId) }, cancellationToken).ConfigureAwait(false);
            }

            foreach (var folder in update.Folders)
            {
                var parameters = new[]
                {
                    DbQueryParameter.Create("ReportId", reportId),
                    DbQueryParameter.Create("FolderId", folder.FolderId),
                    DbQueryParameter.Create("Key", folder.Key),
                    DbQueryParameter.Create("Name", folder.Name),
                    DbQueryParameter.Create("Color", folder.Color),
                    DbQueryParameter.Create("SourceId", folder.SourceId),
                    DbQueryParameter.Create("CurrentChangeSequence", folder.CurrentChangeId.Sequence),
                    DbQueryParameter.Create("CurrentChangeRandomValue", folder.CurrentChangeId.RandomValue),
                    DbQueryParameter.Create("Other", SerializeOther(folder.Other))
                };
                if (await transaction.ExecuteNonQueryAsync(_entityDatabaseProvider.UpdateFolderSql(), parameters, cancellationToken).ConfigureAwait(false) == 0)
                    await transaction.ExecuteNonQueryAsync(_entityDatabaseProvider.CreateFolderSql(), parameters, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task UpdateGroupsAsync(IDatabaseTransaction transaction, int reportId, ActivityReportUpdate update, CancellationToken cancellationToken)
        {
            foreach (var groupId in update.DeletedGroupIds)
            {
                await transaction.ExecuteNonQueryAsync(_entityDatabaseProvider.DeleteGroupSql(),
                    new[] { DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("GroupId", groupId) }, cancellationToken).ConfigureAwait(false);
            }

            if (update.Groups.Length == 0)
                return;

            var commonIds = await GetCommonGroupIds(transaction, update.Groups.Select(g => new ActivityReportCommonKey(g)).Distinct(), cancellationToken).ConfigureAwait(false);
            var oldGroups = (await _entityReportDatabase.GetGroupsAsync(transaction, reportId, update.Groups.Select(g => g.GroupId).ToArray(), cancellationToken).ConfigureAwait(false))
                .ToDictionary(g => g.GroupId);

            var rows = new List<DbRow>();
            foreach (var group in update.Groups)
            {
                group.CommonId = commonIds[new ActivityReportCommonKey(group)];
                await transaction.ExecuteNonQueryAsync(new[]
                {
                    DbQuery.Create(_activityDatabaseProvider.UpdateCommonGroupSql(null),
                        DbQueryParameter.Create("CommonId", group.CommonId),
                        DbQueryParameter.Create("ReportGroupType", group.ReportGroupType),
                        DbQueryParameter.Create("KeyHash", group.KeyHash),
                        DbQueryParameter.Create("GroupType", group.GroupType),
                        DbQueryParameter.Create("Key", group.Key),
                        DbQueryParameter.Create("Name", group.Name),
                        DbQueryParameter.Create("Color", group.Color),
                        DbQueryParameter.Create("Icon16", group.Icon16),
                        DbQueryParameter.Create("Icon32", group.Icon32),
                        DbQueryParameter.Create("IsBillable", group.IsBillable),
                        DbQueryParameter.Create("UpperKey", CreateUpperKey(group.Key)))
                }, cancellationToken).ConfigureAwait(false);

                if (oldGroups.TryGetValue(group.GroupId, out var oldGroup))
                {
                    if (oldGroup.CommonId != group.CommonId)
                    {
                        await MoveTimesAsync(transaction, reportId, oldGroup.ReportGroupType, group.ReportGroupType, oldGroup.CommonId, group.CommonId, cancellationToken).ConfigureAwait(false);
                        await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.UpdateActivityCommonGroupIdsSql(), new[]
                        {
                            DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("GroupId", group.GroupId), DbQueryParameter.Create("CommonGroupId", group.CommonId)
                        }, cancellationToken).ConfigureAwait(false);
                    }
                    await transaction.ExecuteNonQueryAsync(_entityDatabaseProvider.DeleteGroupSql(),
                        new[] { DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("GroupId", group.GroupId) }, cancellationToken).ConfigureAwait(false);
                }

                rows.Add(DbRow.Create(reportId, group.GroupId, group.ReportGroupType, group.KeyHash, group.Key, group.Name, group.Color, group.SkipColor, group.Icon16, group.Icon32,
                    group.FolderId, group.GroupType, group.IsBillable, group.CommonId, group.SourceId, group.CurrentChangeId.Sequence, group.CurrentChangeId.RandomValue, SerializeOther(group.Other)));
            }
            await transaction.InsertRowsAsync(_entityDatabaseProvider.GroupTable, rows.ToArray(), cancellationToken).ConfigureAwait(false);
        }

        private async Task UpdateGroupListsAsync(IDatabaseTransaction transaction, int reportId, ActivityReportUpdate update, CancellationToken cancellationToken)
        {
            foreach (var groupListId in update.DeletedGroupListIds)
            {
                var idParameters = new[] { DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("GroupListId", groupListId) };
                await transaction.ExecuteNonQueryAsync(_entityDatabaseProvider.DeleteGroupListItemsSql(), idParameters, cancellationToken).ConfigureAwait(false);
                await transaction.ExecuteNonQueryAsync(_entityDatabaseProvider.DeleteGroupListSql(), idParameters, cancellationToken).ConfigureAwait(false);
            }

            if (update.GroupLists.Length == 0)
                return;

            var commonIds = await GetCommonGroupListIds(transaction, update.GroupLists.Select(g => new ActivityReportCommonKey(g)).Distinct(), cancellationToken).ConfigureAwait(false);
            var oldGroupLists = (await _entityReportDatabase.GetGroupListsAsync(transaction, reportId, update.GroupLists.Select(g => g.GroupListId).ToArray(), cancellationToken).ConfigureAwait(false))
                .ToDictionary(g => g.GroupListId);

            foreach (var groupList in update.GroupLists)
            {
                groupList.CommonId = commonIds[new ActivityReportCommonKey(groupList)];
                await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.UpdateCommonGroupListSql(), new[]
                {
                    DbQueryParameter.Create("CommonId", groupList.CommonId),
                    DbQueryParameter.Create("ReportGroupType", groupList.ReportGroupType),
                    DbQueryParameter.Create("KeyHash", groupList.KeyHash),
                    DbQueryParameter.Create("Key", groupList.Key),
                    DbQueryParameter.Create("Name", groupList.Name),
                    DbQueryParameter.Create("Color", groupList.Color),
                    DbQueryParameter.Create("IsBillable", groupList.IsBillable),
                    DbQueryParameter.Create("UpperKey", CreateUpperKey(groupList.Key))
                }, cancellationToken).ConfigureAwait(false);

                var idParameters = new[] { DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("GroupListId", groupList.GroupListId) };
                if (oldGroupLists.TryGetValue(groupList.GroupListId, out var oldGroupList) && oldGroupList.CommonId != groupList.CommonId)
                {
                    await MoveTimesAsync(transaction, reportId, oldGroupList.ReportGroupType, groupList.ReportGroupType, oldGroupList.CommonId, groupList.CommonId, cancellationToken).ConfigureAwait(false);
                    await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.UpdateActivityCommonGroupListIdsSql(),
                        idParameters.Concat(new[] { DbQueryParameter.Create("CommonGroupListId", groupList.CommonId) }).ToArray(), cancellationToken).ConfigureAwait(false);
                }
                // Tag activities are named after their tag combination.
                await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.UpdateActivityNamesSql(),
                    idParameters.Concat(new[] { DbQueryParameter.Create("Name", groupList.Name), DbQueryParameter.Create("IsBillable", groupList.IsBillable) }).ToArray(), cancellationToken).ConfigureAwait(false);

                var parameters = idParameters.Concat(new[]
                {
                    DbQueryParameter.Create("ReportGroupType", groupList.ReportGroupType),
                    DbQueryParameter.Create("KeyHash", groupList.KeyHash),
                    DbQueryParameter.Create("Key", groupList.Key),
                    DbQueryParameter.Create("Name", groupList.Name),
                    DbQueryParameter.Create("Color", groupList.Color),
                    DbQueryParameter.Create("IsBillable", groupList.IsBillable),
                    DbQueryParameter.Create("CommonId", groupList.CommonId),
                    DbQueryParameter.Create("SourceId", groupList.SourceId),
                    DbQueryParameter.Create("CurrentChangeSequence", groupList.CurrentChangeId.Sequence),
                    DbQueryParameter.Create("CurrentChangeRandomValue", groupList.CurrentChangeId.RandomValue),
                    DbQueryParameter.Create("Other", SerializeOther(groupList.Other))
                }).ToArray();
                if (await transaction.ExecuteNonQueryAsync(_entityDatabaseProvider.UpdateGroupListSql(), parameters, cancellationToken).ConfigureAwait(false) == 0)
                    await transaction.ExecuteNonQueryAsync(_entityDatabaseProvider.CreateGroupListSql(), parameters, cancellationToken).ConfigureAwait(false);

                await transaction.ExecuteNonQueryAsync(_entityDatabaseProvider.DeleteGroupListItemsSql(), idParameters, cancellationToken).ConfigureAwait(false);
                for (var i = 0; i < groupList.GroupIds.Length; i++)
                {
                    await transaction.ExecuteNonQueryAsync(_entityDatabaseProvider.CreateGroupListItemSql(),
                        idParameters.Concat(new[] { DbQueryParameter.Create("GroupId", groupList.GroupIds[i]), DbQueryParameter.Create("DisplayOrder", i) }).ToArray(), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Rewrites every changed activity: the old row and its hours go, the new row and hours come
        /// in, with common ids taken from the stored groups and group lists.
        /// </summary>
        private async Task UpdateActivitiesAsync(IDatabaseTransaction transaction, int reportId, ActivityReportUpdate update, CancellationToken cancellationToken)
        {
            var activityIds = update.Activities.Select(a => a.ActivityId).Concat(update.DeletedActivities.Select(a => a.ActivityId)).Distinct().ToArray();
            if (activityIds.Length == 0)
                return;

            var oldActivities = await GetActivitiesByIdsAsync(transaction, reportId, activityIds, cancellationToken).ConfigureAwait(false);
            var deleteQueries = new List<DbQuery>();
            foreach (var activity in oldActivities)
            {
                deleteQueries.Add(DbQuery.Create(_activityDatabaseProvider.DeleteActivitySql(), DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("ActivityId", activity.ActivityId)));
                foreach (var hour in GetActivityHours(activity))
                {
                    var i = deleteQueries.Count;
                    deleteQueries.Add(DbQuery.Create(_activityDatabaseProvider.DeleteActivityTimeByHourSql(i),
                        DbQueryParameter.Create("ReportId" + i, reportId), DbQueryParameter.Create("Hour" + i, hour), DbQueryParameter.Create("ActivityId" + i, activity.ActivityId)));
                }
            }
            if (deleteQueries.Count > 0)
                await transaction.ExecuteNonQueryAsync(deleteQueries, cancellationToken).ConfigureAwait(false);

            if (update.Activities.Length == 0)
                return;

            var groups = (await _entityReportDatabase.GetGroupsAsync(transaction, reportId, update.Activities.Where(a => a.GroupId != null).Select(a => a.GroupId.Value).Distinct().ToArray(), cancellationToken).ConfigureAwait(false))
                .ToDictionary(g => g.GroupId);
            var groupLists = (await _entityReportDatabase.GetGroupListsAsync(transaction, reportId, update.Activities.Where(a => a.GroupListId != null).Select(a => a.GroupListId.Value).Distinct().ToArray(), cancellationToken).ConfigureAwait(false))
                .ToDictionary(g => g.GroupListId);

            var rows = new List<DbRow>();
            var hourRows = new List<DbRow>();
            foreach (var a in update.Activities)
            {
                a.CommonGroupId = a.GroupId != null ? groups.GetValueOrDefault(a.GroupId.Value)?.CommonId : null;
                a.CommonGroupListId = a.GroupListId != null ? groupLists.GetValueOrDefault(a.GroupListId.Value)?.CommonId : null;
                rows.Add(DbRow.Create(reportId, a.ActivityId, a.Name, a.GroupId, a.CommonGroupId, a.GroupListId, a.CommonGroupListId, a.IsActive, a.IsBillable,
                    a.StartTime.DateTime, a.StartTime.UtcDateTime, a.EndTime.DateTime, a.EndTime.UtcDateTime, a.Notes, a.RelatedActivityId, a.SourceId,
                    a.CurrentChangeId.Sequence, a.CurrentChangeId.RandomValue, SerializeOther(a.Other)));
                hourRows.AddRange(GetActivityHours(a).Select(h => DbRow.Create(reportId, h, a.ActivityId)));
            }
            await transaction.InsertRowsAsync(_activityDatabaseProvider.ActivityTable, rows.ToArray(), cancellationToken).ConfigureAwait(false);
            if (hourRows.Count > 0)
                await transaction.InsertRowsAsync(ActivityReportTables.ActivityTimeTable(SqlTablePrefix), hourRows.ToArray(), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Clock hours an activity touches, by local time; the end itself is not part of it.
        /// </summary>
        internal static IEnumerable<DateTime> GetActivityHours(ActivityReportActivity activity)
        {
            return GetHours(activity.StartTime.DateTime, activity.EndTime.DateTime);
        }

        internal static IEnumerable<DateTime> GetHours(DateTime start, DateTime end)
        {
            var last = end.AddSeconds(-1);
            for (var hour = FloorHour(start); hour <= last; hour = hour.AddHours(1))
                yield return hour;
        }

        internal static DateTime FloorHour(DateTime time)
        {
            return new DateTime(time.Year, time.Month, time.Day, time.Hour, 0, 0, DateTimeKind.Unspecified);
        }

        private async Task UpdateGroupTimesAsync(IDatabaseTransaction transaction, int reportId, ActivityReportTimeDelta[] deltas,
            Func<IEnumerable<ActivityReportCommonKey>, Task<Dictionary<ActivityReportCommonKey, int>>> getCommonIds, CancellationToken cancellationToken)
        {
            if (deltas == null || deltas.Length == 0)
                return;

            var commonIds = await getCommonIds(deltas.Select(d => d.CommonKey).Distinct()).ConfigureAwait(false);
            foreach (var deltasByType in deltas.GroupBy(d => d.CommonKey.ReportGroupType))
            {
                foreach (var rule in ActivityReportTimeTableRules.All)
                {
                    var totals = deltasByType
                        .GroupBy(d => new ActivityReportTimeKey(rule.GetTimePart(d.Hour), commonIds[d.CommonKey]))
                        .Select(g => new ActivityReportTime(g.Key, g.Sum(d => d.DeltaSeconds)))
                        .Where(t => t.TotalSeconds != 0)
                        .ToArray();
                    await AddGroupTimesAsync(transaction, reportId, rule, deltasByType.Key, totals, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task AddGroupTimesAsync(IDatabaseTransaction transaction, int reportId, ActivityReportTimeTableRule rule, byte reportGroupType, ActivityReportTime[] deltas, CancellationToken cancellationToken)
        {
            var queries = new List<DbQuery>();
            var inserts = new List<DbRow>();
            foreach (var byDayOfWeek in deltas.GroupBy(d => d.Key.TimePart.DayOfWeek))
            {
                foreach (var batch in byDayOfWeek.Batch(50))
                {
                    var hours = batch.Select(d => d.Key.TimePart.Hour).Distinct().ToArray();
                    var parameters = hours.Select((h, i) => DbQueryParameter.Create("Hour" + i, h)).ToList();
                    parameters.Add(DbQueryParameter.Create("ReportId", reportId));
                    if (rule.ContainsDayOfWeekColumn)
                        parameters.Add(DbQueryParameter.Create("DayOfWeek", byDayOfWeek.Key));
                    var stored = transaction
                        .EnumerateValues(_activityDatabaseProvider.GetGroupTimesSql(rule, reportGroupType, hours.Select((h, i) => "Hour" + i)), parameters.ToArray())
                        .ToDictionary(r => new ActivityReportTimeKey(new ActivityReportTimePart(r[0].AsDateTime(), byDayOfWeek.Key), r[1].AsInt32()), r => r[2].AsInt32());

                    foreach (var delta in batch)
                    {
                        if (stored.TryGetValue(delta.Key, out var totalSeconds))
                        {
                            var newTotal = totalSeconds + delta.TotalSeconds;
                            if (newTotal > 0)
                            {
                                queries.Add(_activityDatabaseProvider.UpdateGroupTimeQuery(rule, reportGroupType, newTotal, reportId, delta.Key.TimePart.Hour, delta.Key.TimePart.DayOfWeek, delta.Key.CommonId));
                            }
                            else
                            {
                                var i = queries.Count;
                                var deleteParameters = new List<DbQueryParameter>
                                {
                                    DbQueryParameter.Create("ReportId" + i, reportId), DbQueryParameter.Create("Hour" + i, delta.Key.TimePart.Hour), DbQueryParameter.Create("CommonId" + i, delta.Key.CommonId)
                                };
                                if (rule.ContainsDayOfWeekColumn)
                                    deleteParameters.Add(DbQueryParameter.Create("DayOfWeek" + i, delta.Key.TimePart.DayOfWeek));
                                queries.Add(DbQuery.Create(_activityDatabaseProvider.DeleteGroupTimeSql(rule, reportGroupType, i), deleteParameters.ToArray()));
                            }
                        }
                        else if (delta.TotalSeconds > 0)
                        {
                            inserts.Add(rule.ContainsDayOfWeekColumn
                                ? DbRow.Create(reportId, delta.Key.TimePart.Hour, delta.Key.TimePart.DayOfWeek, delta.Key.CommonId, delta.TotalSeconds)
                                : DbRow.Create(reportId, delta.Key.TimePart.Hour, delta.Key.CommonId, delta.TotalSeconds));
                        }
                    }
                }
            }
            if (queries.Count > 0)
                await transaction.ExecuteNonQueryAsync(queries, cancellationToken).ConfigureAwait(false);
            if (inserts.Count > 0)
                await transaction.InsertRowsAsync(_activityDatabaseProvider.GroupTimeTable(rule, reportGroupType), inserts.ToArray(), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Hands one report's times of an old common id to a new one, adding them up where both
        /// have a row for the same hour.
        /// </summary>
        private async Task MoveTimesAsync(IDatabaseTransaction transaction, int reportId, byte oldGroupType, byte newGroupType, int oldCommonId, int newCommonId, CancellationToken cancellationToken)
        {
            if (oldGroupType != newGroupType)
            {
                await CopyGroupTimesAsync(transaction, reportId, oldCommonId, newCommonId, oldGroupType, newGroupType, cancellationToken).ConfigureAwait(false);
                return;
            }

            foreach (var rule in ActivityReportTimeTableRules.All)
            {
                var idParameters = new[] { DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("OldCommonId", oldCommonId), DbQueryParameter.Create("NewCommonId", newCommonId) };
                var duplicates = transaction.EnumerateValues(_activityDatabaseProvider.GetGroupTimeDuplicatesSql(rule, newGroupType), idParameters)
                    .Select(r => new { Hour = r[0].AsDateTime(), Total = r[1].AsInt32() + r[2].AsInt32(), DayOfWeek = rule.ContainsDayOfWeekColumn ? r[3].AsInt32() : (int?)null })
                    .ToArray();
                var queries = new List<DbQuery>();
                foreach (var d in duplicates)
                {
                    queries.Add(_activityDatabaseProvider.UpdateGroupTimeQuery(rule, newGroupType, d.Total, reportId, d.Hour, d.DayOfWeek, newCommonId));
                    var i = queries.Count;
                    var deleteParameters = new List<DbQueryParameter> { DbQueryParameter.Create("ReportId" + i, reportId), DbQueryParameter.Create("Hour" + i, d.Hour), DbQueryParameter.Create("CommonId" + i, oldCommonId) };
                    if (d.DayOfWeek != null)
                        deleteParameters.Add(DbQueryParameter.Create("DayOfWeek" + i, d.DayOfWeek));
                    queries.Add(DbQuery.Create(_activityDatabaseProvider.DeleteGroupTimeSql(rule, newGroupType, i), deleteParameters.ToArray()));
                }
                if (queries.Count > 0)
                    await transaction.ExecuteNonQueryAsync(queries, cancellationToken).ConfigureAwait(false);
                await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.MoveGroupTimesSql(rule, newGroupType), idParameters, cancellationToken).ConfigureAwait(false);
            }
        }

        private static string CreateUpperKey(string key)
        {
            var upperKey = key?.ToUpperInvariant();
            return upperKey != null && upperKey.Length > 400 ? upperKey.Substring(0, 400) : upperKey;
        }

        internal static string SerializeOther(object other)
        {
            return other == null ? null : JsonConvert.SerializeObject(other);
        }

        internal static ExpandoObject DeserializeOther(object value)
        {
            var text = value as string;
            return string.IsNullOrEmpty(text) ? null : JsonConvert.DeserializeObject<ExpandoObject>(text);
        }

        #endregion

        #region Common groups

        private Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupIds(IDatabaseQueryable queryable, IEnumerable<ActivityReportCommonKey> keys, CancellationToken cancellationToken)
        {
            return GetOrCreateCommonIds(queryable, keys, _activityDatabaseProvider.GetCommonGroupIdsSql, _activityDatabaseProvider.CommonGroupTable,
                k => DbRow.Create(k.ReportGroupType, k.KeyHash, null, null, null, null, null, null, null, null), cancellationToken);
        }

        private Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupListIds(IDatabaseQueryable queryable, IEnumerable<ActivityReportCommonKey> keys, CancellationToken cancellationToken)
        {
            return GetOrCreateCommonIds(queryable, keys, _activityDatabaseProvider.GetCommonGroupListIdsSql, _activityDatabaseProvider.CommonGroupListTable,
                k => DbRow.Create(k.ReportGroupType, k.KeyHash, null, null, null, null, null), cancellationToken);
        }

        /// <summary>
        /// Within a transaction, keys not stored yet get a new common row (its details are written
        /// with the group); on a plain connection they are left out.
        /// </summary>
        private async Task<Dictionary<ActivityReportCommonKey, int>> GetOrCreateCommonIds(IDatabaseQueryable queryable, IEnumerable<ActivityReportCommonKey> keys,
            Func<IEnumerable<string>, string> getIdsSql, DbTable commonTable, Func<ActivityReportCommonKey, DbRow> createRow, CancellationToken cancellationToken)
        {
            var keyArray = keys.Distinct().ToArray();
            var result = ReadCommonIds(queryable, keyArray, getIdsSql);
            var missing = keyArray.Where(k => !result.ContainsKey(k)).ToArray();
            if (missing.Length > 0 && queryable is IDatabaseTransaction transaction)
            {
                await transaction.InsertRowsAsync(commonTable, missing.Select(createRow).ToArray(), cancellationToken).ConfigureAwait(false);
                foreach (var kv in ReadCommonIds(queryable, missing, getIdsSql))
                    result[kv.Key] = kv.Value;
            }
            return result;
        }

        private static Dictionary<ActivityReportCommonKey, int> ReadCommonIds(IDatabaseQueryable queryable, ActivityReportCommonKey[] keys, Func<IEnumerable<string>, string> getIdsSql)
        {
            var result = new Dictionary<ActivityReportCommonKey, int>();
            foreach (var byType in keys.GroupBy(k => k.ReportGroupType))
            {
                foreach (var batch in byType.Batch(50))
                {
                    var parameters = batch.Select((k, i) => DbQueryParameter.Create("KeyHash" + i, k.KeyHash)).ToList();
                    parameters.Add(DbQueryParameter.Create("ReportGroupType", byType.Key));
                    foreach (var row in queryable.EnumerateValues(getIdsSql(batch.Select((k, i) => "KeyHash" + i)), parameters.ToArray()))
                        result[new ActivityReportCommonKey(byType.Key, row[1].AsString())] = row[0].AsInt32();
                }
            }
            return result;
        }

        public async Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupIdsAsync(IEnumerable<ActivityReportCommonKey> keys, CancellationToken cancellationToken)
        {
            var result = new Dictionary<ActivityReportCommonKey, int>();
            var toRead = new List<ActivityReportCommonKey>();
            foreach (var key in keys.Distinct())
            {
                if (_cache.TryGetCommonGroupIdByKey(key, out var id))
                    result[key] = id;
                else
                    toRead.Add(key);
            }
            if (toRead.Count == 0)
                return result;

            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                foreach (var kv in ReadCommonIds(connection, toRead.ToArray(), _activityDatabaseProvider.GetCommonGroupIdsSql))
                {
                    _cache.UpdateCommonGroupId(kv.Key, kv.Value);
                    result[kv.Key] = kv.Value;
                }
            }
            return result;
        }

        public async Task<ActivityReportCommonGroup[]> GetCommonGroupsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken)
        {
            var ids = commonIds.Distinct().ToArray();
            var cached = ids.Select(_cache.GetCommonGroupByCommonId).Where(g => g != null).ToArray();
            var missing = ids.Except(cached.Select(g => g.CommonId)).ToArray();
            if (missing.Length == 0)
                return cached;

            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var groups = EnumerateCommonGroups(connection, missing).ToArray();
                groups.Each(_cache.UpdateCommonGroup);
                return cached.Concat(groups).ToArray();
            }
        }

        public async Task<ActivityReportCommonGroupList[]> GetCommonGroupListsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken)
        {
            var ids = commonIds.Distinct().ToArray();
            var cached = ids.Select(_cache.GetCommonGroupListByCommonId).Where(g => g != null).ToArray();
            var missing = ids.Except(cached.Select(g => g.CommonId)).ToArray();
            if (missing.Length == 0)
                return cached;

            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var groupLists = EnumerateCommonGroupLists(connection, missing).ToArray();
                groupLists.Each(_cache.UpdateCommonGroupList);
                return cached.Concat(groupLists).ToArray();
            }
        }

        #endregion

        #region Activities

        public async Task<ActivityReportActivity> GetActivityAsync(string timelinePublishKey, int activityId, CancellationToken cancellationToken)
        {
            return (await GetActivitiesByIdsAsync(timelinePublishKey, new[] { activityId }, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
        }

        public async Task<ActivityReportActivity[]> GetActivitiesByIdsAsync(string timelinePublishKey, int[] activityIds, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false);
                return reportId == null ? new ActivityReportActivity[0] : await GetActivitiesByIdsAsync(connection, reportId.Value, activityIds, cancellationToken).ConfigureAwait(false);
            }
        }

        private Task<ActivityReportActivity[]> GetActivitiesByIdsAsync(IDatabaseQueryable queryable, int reportId, int[] activityIds, CancellationToken cancellationToken)
        {
            var result = new List<ActivityReportActivity>();
            foreach (var batch in activityIds.Batch(100))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var parameters = batch.Select((id, i) => DbQueryParameter.Create("ActivityId" + i, id)).Concat(new[] { DbQueryParameter.Create("ReportId", reportId) }).ToArray();
                result.AddRange(queryable.EnumerateValues(_activityDatabaseProvider.GetActivitiesByIdsSql(batch.Select((id, i) => "ActivityId" + i)), parameters).Select(CreateActivity));
            }
            return Task.FromResult(result.ToArray());
        }

        public async Task<ActivityReportActivity[]> GetActivitiesByGroupIdsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false);
                if (reportId == null)
                    return new ActivityReportActivity[0];

                var result = new List<ActivityReportActivity>();
                foreach (var batch in groupIds.Batch(100))
                {
                    var parameters = batch.Select((id, i) => DbQueryParameter.Create("GroupId" + i, id)).Concat(new[] { DbQueryParameter.Create("ReportId", reportId.Value) }).ToArray();
                    result.AddRange(connection.EnumerateValues(_activityDatabaseProvider.GetActivitiesByGroupIdsSql(batch.Select((id, i) => "GroupId" + i)), parameters).Select(CreateActivity));
                }
                return result.ToArray();
            }
        }

        public async Task<Dictionary<string, ActivityReportActivity[]>> GetActivitiesAsync(string[] timelinePublishKeys, DateTime? fromTime, DateTime? toTime, CancellationToken cancellationToken)
        {
            var result = new Dictionary<string, List<ActivityReportActivity>>();
            await EnumerateActivitiesAsync(timelinePublishKeys, fromTime, toTime, 1000, (activities, ct) =>
            {
                foreach (var a in activities)
                {
                    if (!result.TryGetValue(a.TimelinePublishKey, out var list))
                        result[a.TimelinePublishKey] = list = new List<ActivityReportActivity>();
                    list.Add(a.ActivityReportActivity);
                }
                return Task.CompletedTask;
            }, cancellationToken).ConfigureAwait(false);
            return result.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
        }

        public Task EnumerateActivitiesAsync(string timelinePublishKey, DateTime fromTime, DateTime toTime, int batchSize, Func<IReadOnlyList<ActivityReportActivity>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken)
        {
            return EnumerateActivitiesAsync(new[] { timelinePublishKey }, fromTime, toTime, batchSize,
                (activities, ct) => onBatchReady(activities.Select(a => a.ActivityReportActivity).ToArray(), ct), cancellationToken);
        }

        public Task EnumerateActivitiesWithTimelinePublishKeyAsync(string[] timelinePublishKeys, DateTime fromTime, DateTime toTime, int batchSize, Func<IReadOnlyList<ActivityReportActivityWithTimelinePublishKey>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken)
        {
            return EnumerateActivitiesAsync(timelinePublishKeys, fromTime, toTime, batchSize, onBatchReady, cancellationToken);
        }

        /// <summary>
        /// Activities overlapping the range (an open bound drops its side), in batches of at most
        /// batchSize; nothing is called when no activity matches.
        /// </summary>
        private async Task EnumerateActivitiesAsync(string[] timelinePublishKeys, DateTime? fromTime, DateTime? toTime, int batchSize, Func<IReadOnlyList<ActivityReportActivityWithTimelinePublishKey>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var publishKeysByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
                if (publishKeysByReportId.Count == 0)
                    return;

                var reportIds = publishKeysByReportId.Keys.ToArray();
                var parameters = reportIds.Select((id, i) => DbQueryParameter.Create("ReportId" + i, id)).ToList();
                if (fromTime != null)
                {
                    parameters.Add(DbQueryParameter.Create("FromTime", fromTime.Value));
                    parameters.Add(DbQueryParameter.Create("FromHour", FloorHour(fromTime.Value)));
                }
                if (toTime != null)
                {
                    parameters.Add(DbQueryParameter.Create("ToTime", toTime.Value));
                    parameters.Add(DbQueryParameter.Create("ToHour", FloorHour(toTime.Value.AddSeconds(-1))));
                }
                var sql = _activityDatabaseProvider.GetActivitiesSql(reportIds.Select((id, i) => "ReportId" + i), fromTime, toTime, true);

                await connection.EnumerateValuesAsync(sql, parameters.ToArray(), batchSize, (rows, ct) =>
                {
                    var batch = rows
                        .Where(r => !(r[1] is null) && !(r[1] is DBNull))
                        .Select(r => new ActivityReportActivityWithTimelinePublishKey { TimelinePublishKey = publishKeysByReportId[r[0].AsInt32()], ActivityReportActivity = CreateActivity(r) })
                        .Where(a => (fromTime == null || a.ActivityReportActivity.EndTime.DateTime > fromTime.Value) && (toTime == null || a.ActivityReportActivity.StartTime.DateTime < toTime.Value))
                        .ToArray();
                    return batch.Length > 0 ? onBatchReady(batch, ct) : Task.CompletedTask;
                }, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<Dictionary<string, ActiveTimeActivity[]>> GetSimpleActivitiesAsync(string[] timelinePublishKeys, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var publishKeysByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
                var result = publishKeysByReportId.Values.ToDictionary(k => k, k => new List<ActiveTimeActivity>());
                if (publishKeysByReportId.Count == 0)
                    return new Dictionary<string, ActiveTimeActivity[]>();

                var reportIds = publishKeysByReportId.Keys.ToArray();
                var parameters = reportIds.Select((id, i) => DbQueryParameter.Create("ReportId" + i, id)).Concat(new[]
                {
                    DbQueryParameter.Create("FromTime", fromTime), DbQueryParameter.Create("ToTime", toTime),
                    DbQueryParameter.Create("FromHour", FloorHour(fromTime)), DbQueryParameter.Create("ToHour", FloorHour(toTime.AddSeconds(-1)))
                }).ToArray();
                foreach (var r in connection.EnumerateValues(_activityDatabaseProvider.GetActiveTimeActivitiesSql(reportIds.Select((id, i) => "ReportId" + i), fromTime, toTime), parameters))
                {
                    if (r[0] is null || r[0] is DBNull)
                        continue;
                    var activity = new ActiveTimeActivity(r[1].AsString(), r[2].AsNullableInt32(), AsNullableBoolean(r[3]), r[4].AsDateTime(), r[5].AsDateTime());
                    if (activity.StartTime < toTime && activity.EndTime > fromTime)
                        result[publishKeysByReportId[r[0].AsInt32()]].Add(activity);
                }
                return result.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
            }
        }

        private static ActivityReportActivity CreateActivity(object[] r)
        {
            return new ActivityReportActivity
            {
                ActivityId = r[1].AsInt32(),
                Name = r[2].AsString(),
                GroupId = r[3].AsNullableInt32(),
                CommonGroupId = r[4].AsNullableInt32(),
                GroupListId = r[5].AsNullableInt32(),
                CommonGroupListId = r[6].AsNullableInt32(),
                IsActive = AsNullableBoolean(r[7]),
                IsBillable = AsNullableBoolean(r[8]),
                StartTime = CreateTime(r[9].AsDateTime(), r[10].AsDateTime()),
                EndTime = CreateTime(r[11].AsDateTime(), r[12].AsDateTime()),
                Notes = r[13].AsString(),
                RelatedActivityId = r[14].AsNullableInt32(),
                SourceId = r[15].AsString(),
                CurrentChangeId = new RandomSequence(r[16].AsInt32(), r[17].AsInt32()),
                Other = DeserializeOther(r[18])
            };
        }

        private static DateTimeOffset CreateTime(DateTime local, DateTime utc)
        {
            return new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), local - utc);
        }

        internal static bool? AsNullableBoolean(object value)
        {
            return value == null || value is DBNull ? (bool?)null : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        #endregion

        #region Group times

        private static DbQueryParameter[] GetHourParameters(Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable)
        {
            return hourQueryByTable.Values.SelectMany(v => v).SelectMany(t => new[] { t.Item1, t.Item2 }).ToArray();
        }

        private async Task<T> QueryTimesAsync<T>(string[] timelinePublishKeys, Func<IDatabaseConnection, Dictionary<int, string>, Task<T>> query, T empty, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var publishKeysByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
                return publishKeysByReportId.Count == 0 ? empty : await query(connection, publishKeysByReportId).ConfigureAwait(false);
            }
        }

        public Task<TimelineDayDbView[]> GetTotalSecondsByGroupDayAsync(string[] timelinePublishKeys, int[] commonIds, ReportGroupType reportGroupType,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, GroupByTime groupByTime, DayOfWeek firstDayOfWeek,
            int[] hoursOfDay, int shiftDayStart, CancellationToken cancellationToken)
        {
            if (commonIds != null && commonIds.Length == 0)
                return Task.FromResult(new TimelineDayDbView[0]);

            return QueryTimesAsync(timelinePublishKeys, (connection, reports) => Task.FromResult(connection
                .EnumerateValues(_activityDatabaseProvider.GetTotalSecondsByReportDaySql(reports.Keys, commonIds, (byte)reportGroupType, hourQueryByTable, groupByTime, firstDayOfWeek, hoursOfDay, shiftDayStart), GetHourParameters(hourQueryByTable))
                .Select(r => new TimelineDayDbView(r[0].AsInt32(), SharedDateTimeHelper.ToDate(DateTime.ParseExact(r[1].AsString(), "yyyy-MM-dd", CultureInfo.InvariantCulture)), r[2].AsInt32()))
                .ToArray()), new TimelineDayDbView[0], cancellationToken);
        }

        public Task<Dictionary<string, int>> GetTotalSecondsByTimelinePublishKeysAsync(string[] timelinePublishKeys, int[] commonIds, ReportGroupType reportGroupType,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay,
            int shiftDayStart, CancellationToken cancellationToken)
        {
            if (commonIds != null && commonIds.Length == 0)
                return Task.FromResult(new Dictionary<string, int>());

            return QueryTimesAsync(timelinePublishKeys, (connection, reports) => Task.FromResult(connection
                .EnumerateValues(_activityDatabaseProvider.GetTotalSecondsByReportIdsSql(reports.Keys, commonIds, (byte)reportGroupType, hourQueryByTable, daysOfWeek, hoursOfDay, shiftDayStart), GetHourParameters(hourQueryByTable))
                .Where(r => !(r[1] is null) && !(r[1] is DBNull))
                .ToDictionary(r => reports[r[0].AsInt32()], r => r[1].AsInt32())), new Dictionary<string, int>(), cancellationToken);
        }

        public Task<KeyValuePair<int, int>[]> GetTopGroupsAsync(string[] timelinePublishKeys, byte reportGroupType, int? maxResultCount,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay,
            int shiftDayStart, CancellationToken cancellationToken)
        {
            return QueryTimesAsync(timelinePublishKeys, (connection, reports) => Task.FromResult(connection
                .EnumerateValues(_activityDatabaseProvider.GetTopGroupsSql(reports.Keys.ToArray(), reportGroupType, maxResultCount, hourQueryByTable, daysOfWeek, hoursOfDay, shiftDayStart), GetHourParameters(hourQueryByTable))
                .Where(r => r[1].AsInt32() > 0)
                .Select(r => new KeyValuePair<int, int>(r[0].AsInt32(), r[1].AsInt32()))
                .ToArray()), new KeyValuePair<int, int>[0], cancellationToken);
        }

        public Task<int> GetTotalSecondsAsync(string[] timelinePublishKeys, byte reportGroupType,
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay,
            int shiftDayStart, CancellationToken cancellationToken)
        {
            return QueryTimesAsync(timelinePublishKeys, (connection, reports) => Task.FromResult(connection
                .EnumerateValues(_activityDatabaseProvider.GetTotalHoursSql(reports.Keys.ToArray(), reportGroupType, hourQueryByTable, daysOfWeek, hoursOfDay, shiftDayStart), GetHourParameters(hourQueryByTable))
                .Select(r => r[0] is null || r[0] is DBNull ? 0 : r[0].AsInt32())
                .FirstOrDefault()), 0, cancellationToken);
        }

        #endregion
    }
}
