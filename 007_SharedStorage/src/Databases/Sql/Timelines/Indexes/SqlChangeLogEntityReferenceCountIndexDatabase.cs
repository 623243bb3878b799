using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public class SqlChangeLogEntityReferenceCountIndexDatabase : IChangeLogEntityReferenceCountIndexDatabase
    {
        private readonly SqlChangeLogIndexDatabase _indexDatabase;
        private readonly ISqlChangeLogEntityReferenceCountIndexDatabaseProvider _provider;

        public SqlChangeLogEntityReferenceCountIndexDatabase(SqlChangeLogIndexDatabase indexDatabase, ISqlChangeLogEntityReferenceCountIndexDatabaseProvider provider)
        {
            _indexDatabase = indexDatabase;
            _provider = provider;
        }

        public async Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, int[] deletes, EntityReferenceCountItem[] updates, EntityReferenceCountItem[] inserts, CancellationToken cancellationToken)
        {
            using (var transaction = await _indexDatabase.OpenTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var savedIndex = await _indexDatabase.SaveChangeLogIndexAsync(transaction, index, _provider.CreateIndexTableSqlScript(), cancellationToken).ConfigureAwait(false);
                var tableName = _indexDatabase.GetChangeLogIndexTableName(index.ChangeLogKey, index.IndexName);
                foreach (var batch in deletes.Batch(100))
                {
                    var parameters = batch.Select((id, i) => DbQueryParameter.Create("EntityId" + i, id)).ToArray();
                    await transaction.ExecuteNonQueryAsync(_provider.DeleteEntitiesSql(tableName, parameters.Select(p => p.Name)), parameters, cancellationToken).ConfigureAwait(false);
                }
                foreach (var item in updates)
                    await transaction.ExecuteNonQueryAsync(_provider.UpdateEntitySql(tableName), new[]
                    {
                        DbQueryParameter.Create("EntityId", item.EntityId),
                        DbQueryParameter.Create("ReferenceCount", item.ReferenceCount)
                    }, cancellationToken).ConfigureAwait(false);
                foreach (var item in inserts)
                    await transaction.ExecuteNonQueryAsync(_provider.CreateEntitySql(tableName), new[]
                    {
                        DbQueryParameter.Create("EntityId", item.EntityId),
                        DbQueryParameter.Create("ReferenceCount", item.ReferenceCount)
                    }, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
                return savedIndex;
            }
        }

        /// <summary>
        /// Counts in the order of entityIds; an entity without an entry counts 0.
        /// </summary>
        public async Task<int[]> GetEntityReferenceCountAsync(string changeLogKey, int[] entityIds, CancellationToken cancellationToken)
        {
            var counts = new Dictionary<int, int>();
            if (await _indexDatabase.GetChangeLogIndexAsync(changeLogKey, ChangeLogEntityReferenceCountIndex.Name, cancellationToken).ConfigureAwait(false) != null)
            {
                var tableName = _indexDatabase.GetChangeLogIndexTableName(changeLogKey, ChangeLogEntityReferenceCountIndex.Name);
                using (var connection = await _indexDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    foreach (var batch in entityIds.Batch(100))
                    {
                        var parameters = batch.Select((id, i) => DbQueryParameter.Create("EntityId" + i, id)).ToArray();
                        connection.EnumerateValues(_provider.GetEntitiesSql(tableName, parameters.Select(p => p.Name)), parameters)
                            .Each(r => counts[r[0].AsInt32()] = r[1].AsInt32());
                    }
                }
            }
            return entityIds.Select(id => counts.TryGetValue(id, out var count) ? count : 0).ToArray();
        }
    }
}
