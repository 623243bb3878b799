/*
 * Keeps one entry per entity of a change log, holding the sequence and type of that entity's
 * latest change. The class acts as both updater and reader. UpdateAsync reduces a batch of changes
 * to one entry per entity, passes the entries with the index to the database interface, and hands
 * back the ChangeLogIndex that interface returns. GetAsync forwards lookups by entity id
 * unchanged.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId
{
    public interface IChangeLogEntityChangeByEntityIdIndexDatabase
    {
        Task<ChangeLogIndex> UpdateAsync(
            ChangeLogIndex index,
            ChangeLogEntityChange[] entries,
            CancellationToken cancellationToken);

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

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Shared.Storage.Timelines.ChangeLogs.Schema;

    /// <summary>
    /// The latest change of each entity, by entity id.
    /// </summary>
    public class ChangeLogEntityChangeByEntityIdIndex : IChangeLogIndexUpdater, IChangeLogEntityChangeByEntityIdIndexReader
    {
        /// <summary>
        /// Every instance returns this as IndexName, so all instances name the same index.
        /// </summary>
        public static readonly string Name = "Ei";

        private readonly IChangeLogEntityChangeByEntityIdIndexDatabase _database;

        public ChangeLogEntityChangeByEntityIdIndex(IChangeLogEntityChangeByEntityIdIndexDatabase database)
        {
            _database = database;
        }

        public string IndexName => Name;

        public Task<ChangeLogIndex> UpdateAsync(ChangeLogIndex index, ChangeLogSchema schema, Change[] changes, CancellationToken cancellationToken)
        {
            // Groups keep array order, so Last is the latest change only when the batch arrives in
            // log order. Example: entity 5 with Create at sequence 10 then Update at 12, and
            // entity 7 with Delete at 11, give the entries (5, 12, Update) and (7, 11, Delete).
            var entries = changes
                .GroupBy(c => c.EntityId)
                .Select(g => g.Last())
                .Select(c => new ChangeLogEntityChange(c.EntityId, c.ChangeId.Sequence, c.ChangeType))
                .ToArray();
            // The index is passed along as received; the ChangeLogIndex returned is the
            // database's.
            return _database.UpdateAsync(index, entries, cancellationToken);
        }

        public Task<ChangeLogEntityChange[]> GetAsync(string changeLogKey, IEnumerable<int> entityIds, CancellationToken cancellationToken)
        {
            return _database.GetAsync(changeLogKey, entityIds, cancellationToken);
        }
    }
}
