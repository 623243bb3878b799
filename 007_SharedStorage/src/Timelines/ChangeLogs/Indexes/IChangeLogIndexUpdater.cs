/*
 * IChangeLogIndexName gives an index its name. IChangeLogIndexUpdater adds UpdateAsync, which
 * takes the current index, the change log schema and a batch of changes and returns a
 * ChangeLogIndex.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes
{
    public interface IChangeLogIndexName
    {
        string IndexName { get; }
    }

    public interface IChangeLogIndexUpdater :
        IChangeLogIndexName
    {
        Task<ChangeLogIndex> UpdateAsync(
            ChangeLogIndex index, 
            ChangeLogSchema schema,
            Change[] changes,
            CancellationToken cancellationToken);
    }
}
