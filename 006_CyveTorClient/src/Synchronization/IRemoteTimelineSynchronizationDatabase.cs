using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace CyveTor.Client.Synchronization
{
    public interface IRemoteTimelineSynchronizationDatabase
    {
        Task<TimelineSynchronizationState> CreateTimelineMasterAsync(string timelineKey, string name, ChangeLogSchemaType schemaType, bool isReadOnly, bool overwriteIfExists, CancellationToken cancellationToken);

        Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken);

        Task<TimelineSynchronizationState> GetServerTimelineStateAsync(string schemaName, CancellationToken cancellationToken);

        Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken);

        Task DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken);

        Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, ChangeLogSchemaType schemaType, string expectedEnvironmentId, RandomSequence expectedLastChangeId, Change[] changes, string publicChangeLogLockKey, CancellationToken cancellationToken);

        Task UnlockPublicIfLockedAsync(string timelineKey, string lockKey, CancellationToken cancellationToken);
    }
}
