using System;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.Synchronization;

namespace CyveTor.Client.Storage.Synchronization
{
    /// <summary>
    /// Picks the local and remote timelines a run synchronizes (null: nothing to do) and decides
    /// whether a failed run is retried.
    /// </summary>
    public interface ITimelineSynchronizationStateHandler
    {
        Task<TimelineSynchronizationStates> InitializeStatesAsync(ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote, Func<bool> continueSync, CancellationToken cancellationToken);

        Task<bool> HandleSynchronizationExceptionAsync(Exception exception, ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote, TimelineSynchronizationStates states, CancellationToken cancellationToken);
    }
}
