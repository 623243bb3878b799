using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public class SqlChangeLogEntityKeyIndexDatabase : IChangeLogEntityKeyIndexDatabase
    {
        private readonly SqlChangeLogIndexDatabase _indexDatabase;
        private readonly ISqlChangeLogEntityKeyIndexDatabaseProvider _provider;

        public SqlChangeLogEntityKeyIndexDatabase(SqlChangeLogIndexDatabase indexDatabase, ISqlChangeLogEntityKeyIndexDatabaseProvider provider)
        {
            _indexDatabase = indexDatabase;
            _provider = provider;
        }

        public async Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, EntityKeyItem[] deletes, EntityKeyItem[] inserts, CancellationToken cancellationToken)
        {
            using (var transaction = await _indexDatabase.OpenTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var savedIndex = await _indexDatabase.SaveChangeLogIndexAsync(transaction, index, _provider.CreateIndexTableSqlScript(), cancellationToken).ConfigureAwait(false);
                var tableName = _indexDatabase.GetChangeLogIndexTableName(index.ChangeLogKey, index.IndexName);
                foreach (var item in deletes)
                    await transaction.ExecuteNonQueryAsync(_provider.DeleteEntitySql(tableName), new[]
                    {
                        DbQueryParameter.Create("EntityType", item.EntityType),
                        DbQueryParameter.Create("EntityKeyHash", item.EntityKeyHash)
                    }, cancellationToken).ConfigureAwait(false);
                foreach (var item in inserts)
                    await transaction.ExecuteNonQueryAsync(_provider.CreateEntitySql(tableName), new[]
                    {
                        DbQueryParameter.Create("EntityType", item.EntityType),
                        DbQueryParameter.Create("EntityKeyHash", item.EntityKeyHash),
                        DbQueryParameter.Create("CurrentChangeSequence", item.CurrentChangeSequence),
                        DbQueryParameter.Create("EntityId", item.EntityId)
                    }, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
                return savedIndex;
            }
        }

        public async Task<EntityKeyViewItem> GetAsync(string changeLogKey, string entityType, string keyHash, CancellationToken cancellationToken)
        {
            if (await _indexDatabase.GetChangeLogIndexAsync(changeLogKey, ChangeLogEntityKeyIndex.Name, cancellationToken).ConfigureAwait(false) == null)
                return null;
            using (var connection = await _indexDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return connection.EnumerateValues(_provider.GetSql(_indexDatabase.GetChangeLogIndexTableName(changeLogKey, ChangeLogEntityKeyIndex.Name)),
                        DbQueryParameter.Create("EntityType", entityType),
                        DbQueryParameter.Create("EntityKeyHash", keyHash))
                    .Select(r => new EntityKeyViewItem(r[0].AsInt32(), r[1].AsInt32()))
                    .SingleOrDefault();
        }
    }
}
