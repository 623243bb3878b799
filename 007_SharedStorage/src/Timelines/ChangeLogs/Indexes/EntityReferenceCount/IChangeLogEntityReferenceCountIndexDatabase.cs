/*
 * Stores and queries per-entity reference counts for a change log. UpdateAsync applies deletes by
 * integer id, updates and inserts against an index and returns an index.
 * GetEntityReferenceCountAsync returns counts for a list of entity ids.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount
{
    public interface IChangeLogEntityReferenceCountIndexDatabase
    {
        Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, int[] deletes, EntityReferenceCountItem[] updates, EntityReferenceCountItem[] inserts, CancellationToken cancellationToken);

        Task<int[]> GetEntityReferenceCountAsync(string changeLogKey, int[] entityIds, CancellationToken cancellationToken);
    }
}
