using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    /// <summary>
    /// Base states are stored as JSON text.
    /// </summary>
    public class SqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabase : IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase
    {
        private static readonly JsonSerializerSettings BaseStateSerializerSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        private readonly SqlChangeLogIndexDatabase _indexDatabase;
        private readonly ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider _provider;

        public SqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabase(SqlChangeLogIndexDatabase indexDatabase, ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider provider)
        {
            _indexDatabase = indexDatabase;
            _provider = provider;
        }

        public async Task<int[]> GetExistingEntityIdsAsync(string changeLogKey, IEnumerable<int> entityIds, CancellationToken cancellationToken)
        {
            var tableName = _indexDatabase.GetChangeLogIndexTableName(changeLogKey, ChangeLogEntityChangeByEntityTypeAndIdIndex.Name);
            var result = new List<int>();
            using (var connection = await _indexDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                foreach (var batch in entityIds.Batch(100))
                {
                    var parameters = batch.Select((id, i) => DbQueryParameter.Create("EntityId" + i, id)).ToArray();
                    result.AddRange(connection.EnumerateValues(_provider.GetEntityIdsSql(tableName, parameters.Select(p => "@" + p.Name)), parameters).Select(r => r[0].AsInt32()));
                }
            }
            return result.ToArray();
        }

        public async Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, ChangeLogEntityChangeWithBaseState[] updates, ChangeLogEntityChangeWithBaseState[] inserts, CancellationToken cancellationToken)
        {
            using (var transaction = await _indexDatabase.OpenTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var savedIndex = await _indexDatabase.SaveChangeLogIndexAsync(transaction, index, _provider.CreateIndexTableSqlScript(), cancellationToken).ConfigureAwait(false);
                var tableName = _indexDatabase.GetChangeLogIndexTableName(index.ChangeLogKey, index.IndexName);
                foreach (var entry in updates)
                    await transaction.ExecuteNonQueryAsync(_provider.UpdateEntitySql(tableName), new[]
                    {
                        DbQueryParameter.Create("EntityId", entry.EntityId),
                        DbQueryParameter.Create("CurrentChangeSequence", entry.CurrentChangeSequence),
                        DbQueryParameter.Create("CurrentChangeType", (int)entry.CurrentChangeType)
                    }, cancellationToken).ConfigureAwait(false);
                foreach (var entry in inserts)
                    await transaction.ExecuteNonQueryAsync(_provider.CreateEntitySql(tableName), new[]
                    {
                        DbQueryParameter.Create("EntityId", entry.EntityId),
                        DbQueryParameter.Create("EntityType", entry.EntityType),
                        DbQueryParameter.Create("CurrentChangeSequence", entry.CurrentChangeSequence),
                        DbQueryParameter.Create("CurrentChangeType", (int)entry.CurrentChangeType),
                        new DbQueryParameter("BaseState", entry.BaseState == null ? null : JsonConvert.SerializeObject(entry.BaseState), typeof(string))
                    }, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
                return savedIndex;
            }
        }

        public async Task<ChangeLogEntityChangeWithBaseState[]> GetAsync(string changeLogKey, string entityType, int fromEntityId, int maxCount, CancellationToken cancellationToken)
        {
            if (await _indexDatabase.GetChangeLogIndexAsync(changeLogKey, ChangeLogEntityChangeByEntityTypeAndIdIndex.Name, cancellationToken).ConfigureAwait(false) == null)
                return new ChangeLogEntityChangeWithBaseState[0];
            using (var connection = await _indexDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return connection.EnumerateValues(_provider.GetEntitiesSql(_indexDatabase.GetChangeLogIndexTableName(changeLogKey, ChangeLogEntityChangeByEntityTypeAndIdIndex.Name)),
                        DbQueryParameter.Create("EntityType", entityType),
                        DbQueryParameter.Create("FromEntityId", fromEntityId),
                        DbQueryParameter.Create("MaxCount", maxCount))
                    .Select(r => new ChangeLogEntityChangeWithBaseState(r[0].AsInt32(), entityType, r[1].AsInt32(), (ChangeType)r[2].AsInt32(),
                        r[3].AsString() == null ? null : JsonConvert.DeserializeObject<EntityValues>(r[3].AsString(), BaseStateSerializerSettings)))
                    .ToArray();
        }
    }
}
