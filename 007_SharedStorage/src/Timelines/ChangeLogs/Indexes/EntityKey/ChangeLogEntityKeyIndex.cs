using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey
{
    /// <summary>
    /// Maps hashes of entity keys to entities.
    /// </summary>
    public interface IChangeLogEntityKeyIndexDatabase
    {
        Task<ChangeLogIndex> UpdateAsync(
            ChangeLogIndex index,
            EntityKeyItem[] deletes,
            EntityKeyItem[] inserts,
            CancellationToken cancellationToken);

        /// <summary>
        /// Looks up by key hash.
        /// </summary>
        Task<EntityKeyViewItem> GetAsync(
            string changeLogKey,
            string entityType,
            string keyHash,
            CancellationToken cancellationToken);
    }

    public interface IChangeLogEntityKeyIndexReader
    {
        /// <summary>
        /// Takes the raw key instead of its hash.
        /// </summary>
        Task<EntityKeyViewItem> GetAsync(
            string changeLogKey,
            string entityType,
            object key,
            CancellationToken cancellationToken);
    }
}
