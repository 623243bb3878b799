/*
 * A named change-log index that answers whether one entity id is referenced within a given change
 * log.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount
{
    public interface IChangeLogEntityReferenceCountIndexReader : IChangeLogIndexName
    {
        Task<bool> IsEntityReferencedAsync(string changeLogKey, int entityId, CancellationToken cancellationToken);
    }
}
