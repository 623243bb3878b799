/*
 * Pairs a timeline's synchronization state with a batch of its public changes.
 * LocalTimelineSynchronizationDatabase.GetNewPublicChangesAsync returns it, or null when the
 * timeline service reports a concurrency conflict.
 */
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using CyveTor.Storage;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace CyveTor.Client
{
    public class TimelineSynchroniationChanges
    {
        public TimelineSynchronizationState TimelineSynchronizationState { get; }
        public Change[] Changes { get; }

        public TimelineSynchroniationChanges(TimelineSynchronizationState timelineSynchronizationState, Change[] changes)
        {
            TimelineSynchronizationState = timelineSynchronizationState;
            Changes = changes;
        }
    }
}
