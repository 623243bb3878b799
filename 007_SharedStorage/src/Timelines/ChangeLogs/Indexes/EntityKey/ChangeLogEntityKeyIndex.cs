/*
 * Indexes the entities of a change log by a hash of their key field's value. UpdateAsync turns a
 * batch of changes into delete and insert items keyed by entity type and key hash, and hands them
 * with the index to the database interface. GetAsync hashes the caller's key with the same
 * CreateKeyHash, which is what lets a read match an entry written by UpdateAsync.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey
{
    public interface IChangeLogEntityKeyIndexDatabase
    {
        Task<ChangeLogIndex> UpdateAsync(
            ChangeLogIndex index,
            EntityKeyItem[] deletes,
            EntityKeyItem[] inserts,
            CancellationToken cancellationToken);

        Task<EntityKeyViewItem> GetAsync(
            string changeLogKey,
            string entityType,
            string keyHash,
            CancellationToken cancellationToken);
    }

    public interface IChangeLogEntityKeyIndexReader
    {
        Task<EntityKeyViewItem> GetAsync(
            string changeLogKey,
            string entityType,
            object key,
            CancellationToken cancellationToken);
    }
}

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Oblatix.CyveTor.Shared;
    using Shared.Storage.Timelines.ChangeLogs.Schema;

    /// <summary>
    /// Finds an entity by the value of its type's key field. Each change moves the entry of its
    /// entity to the change's sequence; a delete removes it.
    /// </summary>
    public class ChangeLogEntityKeyIndex : IChangeLogIndexUpdater, IChangeLogEntityKeyIndexReader
    {
        public static readonly string Name = "Ek";

        private readonly IChangeLogEntityKeyIndexDatabase _database;

        public ChangeLogEntityKeyIndex(IChangeLogEntityKeyIndexDatabase database)
        {
            _database = database;
        }

        public string IndexName => Name;

        /// <summary>
        /// Equal key strings give equal hashes, so keys that ChangeLogEntityKeyStringFactory
        /// renders alike share one entry.
        /// </summary>
        public static string CreateKeyHash(object key)
        {
            return HashHelper.GetHashAsBase32String(ChangeLogEntityKeyStringFactory.CreateKeyString(key));
        }

        public Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, ChangeLogSchema schema, Change[] changes, CancellationToken cancellationToken)
        {
            // Keyed by entity type and key hash, so a batch leaves at most one delete and one
            // insert per key; when two changes touch the same key, the later one wins.
            var deletes = new Dictionary<Tuple<string, string>, EntityKeyItem>();
            var inserts = new Dictionary<Tuple<string, string>, EntityKeyItem>();
            foreach (var change in changes)
            {
                var keyFieldName = schema.EntityTypes[change.EntityType].KeyFieldName;
                // Entity types without a key field are skipped and never reach this index.
                if (keyFieldName == null)
                    continue;

                // OldValues is read only for non-create changes and NewValues only for non-delete
                // ones; values lacking the key field add nothing on that side.
                if (change.ChangeType != ChangeType.Create && change.OldValues.ContainsKey(keyFieldName))
                {
                    var oldItem = new EntityKeyItem(change.EntityType, CreateKeyHash(change.OldValues[keyFieldName]), change.ChangeId.Sequence, change.EntityId);
                    var oldKey = Tuple.Create(oldItem.EntityType, oldItem.EntityKeyHash);
                    // Dropping the pending insert keeps a key that this change moved away from out
                    // of the index.
                    inserts.Remove(oldKey);
                    deletes[oldKey] = oldItem;
                }
                if (change.ChangeType != ChangeType.Delete && change.NewValues.ContainsKey(keyFieldName))
                {
                    var newItem = new EntityKeyItem(change.EntityType, CreateKeyHash(change.NewValues[keyFieldName]), change.ChangeId.Sequence, change.EntityId);
                    var newKey = Tuple.Create(newItem.EntityType, newItem.EntityKeyHash);
                    // An entry under the same key is replaced, so it is removed first.
                    deletes[newKey] = newItem;
                    // Example: entity 3 is created with key a at sequence 5, then changed to key b
                    // at 6. That leaves deletes for a and b and one insert for b at 6. An update
                    // that keeps its key leaves a delete and an insert under that key at the
                    // update's sequence.
                    inserts[newKey] = newItem;
                }
            }

            // With no index timestamp the deletes are dropped and only inserts are sent.
            return _database.UpdateAsync(index, index.Timestamp == null ? new EntityKeyItem[0] : deletes.Values.ToArray(), inserts.Values.ToArray(), cancellationToken);
        }

        public Task<EntityKeyViewItem> GetAsync(string changeLogKey, string entityType, object key, CancellationToken cancellationToken)
        {
            return _database.GetAsync(changeLogKey, entityType, CreateKeyHash(key), cancellationToken);
        }
    }
}
