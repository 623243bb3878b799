using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>
    /// Reads the folders, groups and group lists a report keeps; the report is found by the
    /// timeline's publish key.
    /// </summary>
    public class SqlEntityReportDatabase : IEntityReportDatabase
    {
        private readonly ISqlDatabase _database;
        private readonly ISqlEntityReportDatabaseProvider _provider;
        private readonly SqlEntityReportCache _cache;
        private readonly Func<IDatabaseConnection, string, CancellationToken, Task<int?>> _getReportId;

        public SqlEntityReportDatabase(ISqlDatabase database, ISqlEntityReportDatabaseProvider provider, SqlEntityReportCache cache,
            Func<IDatabaseConnection, string, CancellationToken, Task<int?>> getReportId)
        {
            _database = database;
            _provider = provider;
            _cache = cache;
            _getReportId = getReportId;
        }

        /// <summary>
        /// Null clears every report.
        /// </summary>
        public void ClearCache(int? reportId)
        {
            _cache.Clear(reportId);
        }

        private async Task<T[]> ReadAsync<T>(string timelinePublishKey, Func<IDatabaseConnection, int, T[]> read, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = await _getReportId(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false);
                return reportId == null ? new T[0] : read(connection, reportId.Value);
            }
        }

        public Task<ReportFolder[]> GetFoldersAsync(string timelinePublishKey, int[] folderIds, CancellationToken cancellationToken)
        {
            return ReadAsync(timelinePublishKey, (connection, reportId) =>
            {
                if (folderIds == null)
                    return connection.EnumerateValues(_provider.GetFoldersSql(null), DbQueryParameter.Create("ReportId", reportId)).Select(CreateFolder).ToArray();
                return folderIds.Batch(100).SelectMany(batch => connection.EnumerateValues(_provider.GetFoldersSql(Names("FolderId", batch)), Parameters(reportId, "FolderId", batch)))
                    .Select(CreateFolder).ToArray();
            }, cancellationToken);
        }

        public Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken)
        {
            return ReadAsync(timelinePublishKey, (connection, reportId) => GetGroups(connection, reportId, groupIds), cancellationToken);
        }

        public Task<ReportGroup[]> GetGroupsAsync(IDatabaseQueryable queryable, int reportId, int[] groupIds, CancellationToken cancellationToken)
        {
            return Task.FromResult(GetGroups(queryable, reportId, groupIds));
        }

        private ReportGroup[] GetGroups(IDatabaseQueryable queryable, int reportId, int[] groupIds)
        {
            var cached = queryable is IDatabaseConnection ? groupIds.Select(id => _cache.GetGroup(reportId, id)).Where(g => g != null).ToArray() : new ReportGroup[0];
            var groups = groupIds.Except(cached.Select(g => g.GroupId)).Batch(100)
                .SelectMany(batch => queryable.EnumerateValues(_provider.GetGroupsSql(Names("GroupId", batch), null, null), Parameters(reportId, "GroupId", batch)))
                .Select(CreateGroup).ToArray();
            if (queryable is IDatabaseConnection)
                groups.Each(g => _cache.UpdateGroup(reportId, g));
            return cached.Concat(groups).ToArray();
        }

        /// <summary>
        /// Keys are matched by their hash, so case does not matter.
        /// </summary>
        public Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, string[] groupKeys, CancellationToken cancellationToken)
        {
            var keyHashes = groupKeys.Select(ReportHelper.CreateKeyHash).Distinct().ToArray();
            return ReadAsync(timelinePublishKey, (connection, reportId) => keyHashes.Batch(100)
                .SelectMany(batch => connection.EnumerateValues(_provider.GetGroupsSql(null, Names("KeyHash", batch), null), Parameters(reportId, "KeyHash", batch)))
                .Select(CreateGroup).ToArray(), cancellationToken);
        }

        public Task<ReportGroup[]> GetGroupsByFolderIdsAsync(string timelinePublishKey, int[] folderIds, CancellationToken cancellationToken)
        {
            return ReadAsync(timelinePublishKey, (connection, reportId) => folderIds.Batch(100)
                .SelectMany(batch => connection.EnumerateValues(_provider.GetGroupsSql(null, null, Names("FolderId", batch)), Parameters(reportId, "FolderId", batch)))
                .Select(CreateGroup).ToArray(), cancellationToken);
        }

        public Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            return ReadAsync(timelinePublishKey, (connection, reportId) => GetGroupLists(connection, reportId, connection.EnumerateValues(_provider.GetGroupListsSql(null, null), DbQueryParameter.Create("ReportId", reportId))), cancellationToken);
        }

        public Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, int[] groupListIds, CancellationToken cancellationToken)
        {
            return ReadAsync(timelinePublishKey, (connection, reportId) => GetGroupListsById(connection, reportId, groupListIds), cancellationToken);
        }

        public Task<ReportGroupList[]> GetGroupListsAsync(IDatabaseQueryable queryable, int reportId, int[] groupListIds, CancellationToken cancellationToken)
        {
            return Task.FromResult(GetGroupListsById(queryable, reportId, groupListIds));
        }

        private ReportGroupList[] GetGroupListsById(IDatabaseQueryable queryable, int reportId, int[] groupListIds)
        {
            return GetGroupLists(queryable, reportId, groupListIds.Batch(100)
                .SelectMany(batch => queryable.EnumerateValues(_provider.GetGroupListsSql(Names("GroupListId", batch), null), Parameters(reportId, "GroupListId", batch))));
        }

        public Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, string[] groupListKeys, CancellationToken cancellationToken)
        {
            var keyHashes = groupListKeys.Select(ReportHelper.CreateKeyHash).Distinct().ToArray();
            return ReadAsync(timelinePublishKey, (connection, reportId) => GetGroupLists(connection, reportId, keyHashes.Batch(100)
                .SelectMany(batch => connection.EnumerateValues(_provider.GetGroupListsSql(null, Names("KeyHash", batch)), Parameters(reportId, "KeyHash", batch)))), cancellationToken);
        }

        public Task<ReportGroupList[]> GetGroupListsContainingGroupIdsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken)
        {
            return ReadAsync(timelinePublishKey, (connection, reportId) =>
            {
                var groupListIds = groupIds.Batch(100)
                    .SelectMany(batch => connection.EnumerateValues(_provider.GetGroupListItemsForGroupListsContainingGroupIdsSql(Names("GroupId", batch)), Parameters(reportId, "GroupId", batch)))
                    .Select(r => r[0].AsInt32()).Distinct().ToArray();
                return GetGroupListsById(connection, reportId, groupListIds);
            }, cancellationToken);
        }

        /// <summary>
        /// Fills each group list's group ids from its items, in display order.
        /// </summary>
        private ReportGroupList[] GetGroupLists(IDatabaseQueryable queryable, int reportId, IEnumerable<object[]> groupListRows)
        {
            var groupLists = groupListRows.Select(CreateGroupList).ToArray();
            var items = groupLists.Select(gl => gl.GroupListId).Batch(100)
                .SelectMany(batch => queryable.EnumerateValues(_provider.GetGroupListItemsSql(Names("GroupListId", batch)), Parameters(reportId, "GroupListId", batch)))
                .Select(r => new { GroupListId = r[0].AsInt32(), GroupId = r[1].AsInt32(), DisplayOrder = r[2].AsInt32() })
                .ToLookup(i => i.GroupListId);
            groupLists.Each(gl => gl.GroupIds = items[gl.GroupListId].OrderBy(i => i.DisplayOrder).Select(i => i.GroupId).ToArray());
            return groupLists;
        }

        private static IEnumerable<string> Names<T>(string name, IEnumerable<T> values)
        {
            return values.Select((v, i) => name + i);
        }

        private static DbQueryParameter[] Parameters<T>(int reportId, string name, IEnumerable<T> values)
        {
            return values.Select((v, i) => DbQueryParameter.Create(name + i, v)).Concat(new[] { DbQueryParameter.Create("ReportId", reportId) }).ToArray();
        }

        private static ReportFolder CreateFolder(object[] r)
        {
            return new ReportFolder
            {
                FolderId = r[0].AsInt32(),
                Key = r[1].AsString(),
                Name = r[2].AsString(),
                Color = r[3].AsString(),
                SourceId = r[4].AsString(),
                CurrentChangeId = new RandomSequence(r[5].AsInt32(), r[6].AsInt32()),
                Other = SqlActivityReportDatabase.DeserializeOther(r[7])
            };
        }

        private static ReportGroup CreateGroup(object[] r)
        {
            return new ReportGroup
            {
                GroupId = r[0].AsInt32(),
                ReportGroupType = r[1].AsByte(),
                KeyHash = r[2].AsString(),
                Key = r[3].AsString(),
                Name = r[4].AsString(),
                Color = r[5].AsString(),
                SkipColor = SqlActivityReportDatabase.AsNullableBoolean(r[6]) ?? false,
                Icon16 = r[7] as byte[],
                Icon32 = r[8] as byte[],
                FolderId = r[9].AsNullableInt32(),
                GroupType = r[10].AsString(),
                IsBillable = SqlActivityReportDatabase.AsNullableBoolean(r[11]),
                CommonId = r[12].AsInt32(),
                SourceId = r[13].AsString(),
                CurrentChangeId = new RandomSequence(r[14].AsInt32(), r[15].AsInt32()),
                Other = SqlActivityReportDatabase.DeserializeOther(r[16])
            };
        }

        private static ReportGroupList CreateGroupList(object[] r)
        {
            return new ReportGroupList
            {
                GroupListId = r[0].AsInt32(),
                ReportGroupType = r[1].AsByte(),
                KeyHash = r[2].AsString(),
                Key = r[3].AsString(),
                Name = r[4].AsString(),
                Color = r[5].AsString(),
                IsBillable = SqlActivityReportDatabase.AsNullableBoolean(r[6]),
                CommonId = r[7].AsInt32(),
                SourceId = r[8].AsString(),
                CurrentChangeId = new RandomSequence(r[9].AsInt32(), r[10].AsInt32()),
                Other = SqlActivityReportDatabase.DeserializeOther(r[11]),
                GroupIds = new int[0]
            };
        }
    }
}
