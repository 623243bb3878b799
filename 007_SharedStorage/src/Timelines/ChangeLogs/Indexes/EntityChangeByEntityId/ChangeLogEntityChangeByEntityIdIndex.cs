using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId
{
    /// <summary>
    /// Index of entity changes keyed by entity id.
    /// </summary>
    public interface IChangeLogEntityChangeByEntityIdIndexDatabase
    {
        Task<ChangeLogIndex> UpdateAsync(
            ChangeLogIndex index,
            ChangeLogEntityChange[] entries,
            CancellationToken cancellationToken);

        /// <summary>
        /// Returns the entries for the given entity ids within one change log.
        /// </summary>
        Task<ChangeLogEntityChange[]> GetAsync(
            string changeLogKey,
            System.Collections.Generic.IEnumerable<int> entityIds,
            CancellationToken cancellationToken);
    }
    
    public interface IChangeLogEntityChangeByEntityIdIndexReader :
        IChangeLogIndexName
    {
        Task<ChangeLogEntityChange[]> GetAsync(
            string changeLogKey,
            System.Collections.Generic.IEnumerable<int> entityIds,
            CancellationToken cancellationToken);
    }
}
