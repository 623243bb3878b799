/*
 * Keeps one entry per entity of a change log, holding its latest change and a base state, and
 * reads them in pages by entity type from a starting id. UpdateAsync asks the database which
 * entities in the batch already have entries. It then builds one entry per entity from that
 * entity's first and last change, sending known entities as updates and the rest as inserts.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId
{
    public interface IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase
    {
        Task<int[]> GetExistingEntityIdsAsync(
            string changeLogKey,
            IEnumerable<int> entityIds,
            CancellationToken cancellationToken);

        Task<ChangeLogIndex> UpdateAsync(
            ChangeLogIndex index,
            ChangeLogEntityChangeWithBaseState[] updates,
            ChangeLogEntityChangeWithBaseState[] inserts,
            CancellationToken cancellationToken);

        Task<ChangeLogEntityChangeWithBaseState[]> GetAsync(
            string changeLogKey,
            string entityType,
            int fromEntityId,
            int maxCount,
            CancellationToken cancellationToken);
    }

    public interface IChangeLogEntityChangeByEntityTypeAndIdIndexReader :
        IChangeLogIndexName
    {
        Task<ChangeLogEntityChangeWithBaseState[]> GetAsync(
            string changeLogKey,
            string entityType,
            int fromEntityId,
            int maxCount,
            CancellationToken cancellationToken);
    }
}

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId
{
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Shared.Storage.Timelines.ChangeLogs.Schema;

    /// <summary>
    /// The latest change of each entity with the entity's state before the log first changed it,
    /// paged by entity type and id.
    /// </summary>
    public class ChangeLogEntityChangeByEntityTypeAndIdIndex : IChangeLogIndexUpdater, IChangeLogEntityChangeByEntityTypeAndIdIndexReader
    {
        /// <summary>
        /// Every instance returns this as IndexName, so all instances name the same index.
        /// </summary>
        public static readonly string Name = "Et";

        private readonly IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase _database;

        public ChangeLogEntityChangeByEntityTypeAndIdIndex(IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase database)
        {
            _database = database;
        }

        public string IndexName => Name;

        /// <summary>
        /// An entity new to the index takes as base state the old values of its first change
        /// here, or none when that change created it.
        /// </summary>
        public async Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, ChangeLogSchema schema, Change[] changes, CancellationToken cancellationToken)
        {
            // Grouping keeps array order within each group, so First and Last are the earliest and
            // latest changes only if the batch is in log order.
            var changesByEntityId = changes.GroupBy(c => c.EntityId).ToArray();
            // With no index timestamp the database is not asked and every entity counts as new, so
            // all entries go out as inserts.
            var existingEntityIds = index.Timestamp == null
                ? new int[0]
                : await _database.GetExistingEntityIdsAsync(index.ChangeLogKey, changesByEntityId.Select(g => g.Key), cancellationToken).ConfigureAwait(false);

            var entries = changesByEntityId.Select(g =>
            {
                var first = g.First();
                var last = g.Last();
                // Entity type, sequence and change type come from the last change. The base state
                // is the first change's old values, or null when that change is a Create. Example:
                // entity 4 with Update at 20 (old values A) then Delete at 22 yields Delete at 22
                // with base A. Entity 9 with Create at 21 then Update at 23 yields Update at 23
                // with base null.
                return new ChangeLogEntityChangeWithBaseState(g.Key, last.EntityType, last.ChangeId.Sequence, last.ChangeType,
                    first.ChangeType == ChangeType.Create ? null : first.OldValues);
            }).ToArray();

            // Each entry goes into exactly one of the two arrays, chosen by whether its id came
            // back from GetExistingEntityIdsAsync.
            return await _database.UpdateAsync(
                index,
                entries.Where(e => existingEntityIds.Contains(e.EntityId)).ToArray(),
                entries.Where(e => !existingEntityIds.Contains(e.EntityId)).ToArray(),
                cancellationToken).ConfigureAwait(false);
        }

        public Task<ChangeLogEntityChangeWithBaseState[]> GetAsync(string changeLogKey, string entityType, int fromEntityId, int maxCount, CancellationToken cancellationToken)
        {
            return _database.GetAsync(changeLogKey, entityType, fromEntityId, maxCount, cancellationToken);
        }
    }
}
