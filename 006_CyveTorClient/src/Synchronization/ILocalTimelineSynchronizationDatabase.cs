using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace CyveTor.Client.Synchronization
{
    public interface ILocalTimelineSynchronizationDatabase
    {
        Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken);

        Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, Change[] changes, int? lastMasterChangeSequence, CancellationToken cancellationToken);

        Task UpdateLastMasterChangeSequenceAsync(string timelineKey, int? lastMasterChangeSequence, CancellationToken cancellationToken);

        Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken);

        Task<TimelineSynchronizationState> CreateTimelineReplicaAsync(string timelineKey, string name, ChangeLogSchemaType schemaType, SystemEnvironment homeEnvironment, int? lastMasterChangeSequence, CancellationToken cancellationToken);

        Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken);

        Task<Change[]> PrepareAndGetPrivateChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, int maxChangeCount, CancellationToken cancellationToken);
    }
}
