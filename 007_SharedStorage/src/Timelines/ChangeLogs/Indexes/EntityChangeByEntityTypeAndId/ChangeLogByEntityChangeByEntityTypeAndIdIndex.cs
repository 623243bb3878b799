using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId
{
    /// <summary>
    /// Index of entity changes with base state, keyed by entity type and id.
    /// </summary>
    public interface IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase
    {
        /// <summary>
        /// Returns the subset of entityIds already in the index, so updates can be told from
        /// inserts.
        /// </summary>
        Task<int[]> GetExistingEntityIdsAsync(
            string changeLogKey,
            IEnumerable<int> entityIds,
            CancellationToken cancellationToken);

        Task<ChangeLogIndex> UpdateAsync(
            ChangeLogIndex index,
            ChangeLogEntityChangeWithBaseState[] updates,
            ChangeLogEntityChangeWithBaseState[] inserts,
            CancellationToken cancellationToken);

        /// <summary>
        /// Pages through one entity type starting at fromEntityId, at most maxCount rows.
        /// </summary>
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
