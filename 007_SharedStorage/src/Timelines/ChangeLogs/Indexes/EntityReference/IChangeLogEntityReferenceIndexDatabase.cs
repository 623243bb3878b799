/*
 * Declares an index that answers whether an entity of a change log is referenced. The database
 * side is updated from the index with arrays of items to delete and insert, and it returns the
 * updated index. The reader adds only the yes-or-no query and the index name.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReference
{
    public interface IChangeLogEntityReferenceIndexDatabase
    {
        Task<ChangeLogIndex> UpdateAsync(
            ChangeLogIndex index, 
            EntityReferenceItem[] deletes,
            EntityReferenceItem[] inserts,
            CancellationToken cancellationToken);

        Task<bool> IsEntityReferencedAsync(
            string changeLogKey,
            int entityId,
            CancellationToken cancellationToken);
    }

    public interface IChangeLogEntityReferenceIndexReader :
        IChangeLogIndexName
    {
        Task<bool> IsEntityReferencedAsync(
            string changeLogKey,
            int entityId,
            CancellationToken cancellationToken);
    }
}
