using CyveTor.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace CyveTor.Client.Synchronization
{
    /// <summary>
    /// Limits a batch to the changes up to the returned id (null: none); stop ends the run after
    /// the batch.
    /// </summary>
    public interface ITimelineSynchronizerMaxChangeIdFilterProvider
    {
        RandomSequence GetMaxChangeId(Change[] changes, out bool stop);
    }
}
