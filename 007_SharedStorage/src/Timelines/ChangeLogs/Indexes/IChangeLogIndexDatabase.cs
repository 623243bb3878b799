/*
 * Stores index records by change log key and index name. It can list all records, get one, save
 * one and receive a ChangeLogIndex back, or delete one given a RandomSequence timestamp.
 */
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes
{
    public interface IChangeLogIndexDatabase
    {
        Task<ChangeLogIndex[]> GetChangeLogIndexesAsync(
            CancellationToken cancellationToken);

        Task<ChangeLogIndex> GetChangeLogIndexAsync(
            string changeLogKey,
            string indexName,
            CancellationToken cancellationToken);

        Task<ChangeLogIndex> SaveChangeLogIndexAsync(
            ChangeLogIndex index,
            CancellationToken cancellationToken);

        Task DeleteChangeLogIndexAsync(
            string changeLogKey, 
            string indexName,
            RandomSequence timestamp,
            CancellationToken cancellationToken);
    }
}
