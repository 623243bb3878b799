/*
 * Keeps change log indexes current. UpdateIndexAsync brings a named index of a change log up to
 * date under a schema, optionally only up to maxSequence. ShouldUpdateIndex is synchronous and
 * works from an index and a change log the caller has already loaded.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    public interface ITimelineIndexService
    {
        Task<ChangeLogIndex> UpdateIndexAsync(
            string changeLogKey,
            ChangeLogSchema schema,
            string indexName,
            int? maxSequence,
            CancellationToken cancellationToken);

        Task<ChangeLogIndex> GetIndexAsync(
            string changeLogKey,
            string indexName,
            CancellationToken cancellationToken);

        Task CollectIndexGarbageAsync(
            CancellationToken cancellationToken);

        bool ShouldUpdateIndex(
            ChangeLogIndex index,
            ChangeLog changeLog,
            int? maxSequence);
    }
}
