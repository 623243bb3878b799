using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public class SqlChangeLogEntityChangeByEntityIdIndexDatabase : IChangeLogEntityChangeByEntityIdIndexDatabase
    {
        private readonly SqlChangeLogIndexDatabase _indexDatabase;
        private readonly ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider _provider;

        public SqlChangeLogEntityChangeByEntityIdIndexDatabase(SqlChangeLogIndexDatabase indexDatabase, ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider provider)
        {
            _indexDatabase = indexDatabase;
            _provider = provider;
        }

        public async Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, ChangeLogEntityChange[] entries, CancellationToken cancellationToken)
        {
            using (var transaction = await _indexDatabase.OpenTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var savedIndex = await _indexDatabase.SaveChangeLogIndexAsync(transaction, index, _provider.CreateIndexTableSqlScript(), cancellationToken).ConfigureAwait(false);
                var sql = _provider.CreateOrUpdateEntitySql(_indexDatabase.GetChangeLogIndexTableName(index.ChangeLogKey, index.IndexName));
                foreach (var entry in entries)
                    await transaction.ExecuteNonQueryAsync(sql, new[]
                    {
                        DbQueryParameter.Create("EntityId", entry.EntityId),
                        DbQueryParameter.Create("CurrentChangeSequence", entry.CurrentChangeSequence),
                        DbQueryParameter.Create("CurrentChangeType", (int)entry.CurrentChangeType)
                    }, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
                return savedIndex;
            }
        }

        public async Task<ChangeLogEntityChange[]> GetAsync(string changeLogKey, IEnumerable<int> entityIds, CancellationToken cancellationToken)
        {
            if (await _indexDatabase.GetChangeLogIndexAsync(changeLogKey, ChangeLogEntityChangeByEntityIdIndex.Name, cancellationToken).ConfigureAwait(false) == null)
                return new ChangeLogEntityChange[0];
            var tableName = _indexDatabase.GetChangeLogIndexTableName(changeLogKey, ChangeLogEntityChangeByEntityIdIndex.Name);
            var result = new List<ChangeLogEntityChange>();
            using (var connection = await _indexDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                foreach (var batch in entityIds.Batch(100))
                {
                    var parameters = batch.Select((id, i) => DbQueryParameter.Create("EntityId" + i, id)).ToArray();
                    result.AddRange(connection.EnumerateValues(_provider.GetEntriesSql(tableName, parameters.Select(p => "@" + p.Name)), parameters)
                        .Select(r => new ChangeLogEntityChange(r[0].AsInt32(), r[1].AsInt32(), (ChangeType)r[2].AsInt32())));
                }
            }
            return result.ToArray();
        }
    }
}
