/*
 * Keeps a SQL index of entity-to-referenced-entity pairs for a change log and answers whether a
 * given entity id is present in it. Both methods first load the entity-reference index record for
 * the change log key through the shared index database, and stop early when none exists. Updates
 * run deletes, then inserts, in one transaction and then commit. The lookup uses a plain
 * connection.
 */
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReference;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public class SqlChangeLogEntityReferenceIndexDatabase : IChangeLogEntityReferenceIndexDatabase
    {
        private readonly SqlChangeLogIndexDatabase _indexDatabase;
        private readonly ISqlChangeLogEntityReferenceIndexDatabaseProvider _databaseProvider;

        public SqlChangeLogEntityReferenceIndexDatabase(SqlChangeLogIndexDatabase indexDatabase, ISqlChangeLogEntityReferenceIndexDatabaseProvider databaseProvider)
        {
            _indexDatabase = indexDatabase;
            _databaseProvider = databaseProvider;
        }

        public async Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, EntityReferenceItem[] deletes, EntityReferenceItem[] inserts, CancellationToken cancellationToken)
        {
            var changeLogKey = index.ChangeLogKey;

            // The caller's index is replaced by the stored one, so only its ChangeLogKey is used
            // and the returned value comes from the database.
            index = await _indexDatabase.GetChangeLogIndexAsync(changeLogKey, ChangeLogEntityReferenceIndex.Name, cancellationToken).ConfigureAwait(false);

            // With no entity-reference index registered for this key, no SQL runs and the caller
            // gets null.
            if (index == null)
                return null;

            using (var transaction = await _indexDatabase.OpenTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                string tableName = _indexDatabase.GetChangeLogIndexTableName(index.ChangeLogKey, index.IndexName);

                #region Deletes

                // A null array is skipped, while an empty one runs nothing but still reaches the
                // commit.
                if (deletes != null)
                {
                    foreach (var delete in deletes)
                    {
                        transaction.ExecuteNonQuery(_databaseProvider.DeleteEntitySql(tableName), DbQueryParameter.Create("EntityId", delete.EntityId), DbQueryParameter.Create("ReferencedEntityId", delete.ReferencedEntityId));
                    }
                }

                #endregion

                #region Inserts

                // Inserts follow every delete, so a pair listed in both arrays is inserted after
                // its delete has run.
                if (inserts != null)
                {
                    foreach (var insert in inserts)
                    {
                        transaction.ExecuteNonQuery(_databaseProvider.CreateEntitySql(tableName), DbQueryParameter.Create("EntityId", insert.EntityId), DbQueryParameter.Create("ReferencedEntityId", insert.ReferencedEntityId));
                    }
                }

                #endregion

                // If any statement above throws, this commit is never reached.
                transaction.Commit();

                return index;
            }
        }

        public async Task<bool> IsEntityReferencedAsync(string changeLogKey, int entityId, CancellationToken cancellationToken)
        {
            var index = await _indexDatabase.GetChangeLogIndexAsync(changeLogKey, ChangeLogEntityReferenceIndex.Name, cancellationToken).ConfigureAwait(false);

            if (index == null)
                return false;

            using (var connection = await _indexDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                string tableName = _indexDatabase.GetChangeLogIndexTableName(index.ChangeLogKey, index.IndexName);

                // Any() stops after the first value, so only the existence of a matching row is
                // checked, not how many there are.
                return ((IDatabaseQueryable)connection).EnumerateValues(_databaseProvider.GetEntityIdSql(tableName), DbQueryParameter.Create("EntityId", entityId)).Any();
            }
        }
    }
}
