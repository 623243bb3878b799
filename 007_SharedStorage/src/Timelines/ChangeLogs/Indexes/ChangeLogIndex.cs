using CyveTor.Storage;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes
{
    /// <summary>
    /// Immutable state of one named index over a change log: the changes it has taken in, from
    /// the first to the last, and its stored timestamp (null until first saved).
    /// </summary>
    public class ChangeLogIndex
    {
        private ChangeLogIndex(string changeLogKey, string indexName, RandomSequence firstIndexedChangeId, RandomSequence lastIndexedChangeId, RandomSequence timestamp)
        {
            ChangeLogKey = changeLogKey;
            IndexName = indexName;
            FirstIndexedChangeId = firstIndexedChangeId;
            LastIndexedChangeId = lastIndexedChangeId;
            Timestamp = timestamp;
        }

        public string ChangeLogKey { get; }

        public string IndexName { get; }

        public RandomSequence FirstIndexedChangeId { get; }

        public RandomSequence LastIndexedChangeId { get; }

        public RandomSequence Timestamp { get; }

        public static ChangeLogIndex CreateNew(string changeLogKey, string indexName, RandomSequence firstIndexedChangeId, RandomSequence lastIndexedChangeId)
        {
            return new ChangeLogIndex(changeLogKey, indexName, firstIndexedChangeId, lastIndexedChangeId, null);
        }

        public static ChangeLogIndex CreateFromValues(string changeLogKey, string indexName, RandomSequence firstIndexedChangeId, RandomSequence lastIndexedChangeId, RandomSequence timestamp)
        {
            return new ChangeLogIndex(changeLogKey, indexName, firstIndexedChangeId, lastIndexedChangeId, timestamp);
        }

        /// <summary>
        /// Marks the changes from..to as taken in; the first indexed id is kept once set.
        /// </summary>
        public ChangeLogIndex AddIndexedChanges(RandomSequence from, RandomSequence to)
        {
            return new ChangeLogIndex(ChangeLogKey, IndexName, FirstIndexedChangeId ?? from, to, Timestamp);
        }

        public ChangeLogIndex SetTimestamp(RandomSequence timestamp)
        {
            return new ChangeLogIndex(ChangeLogKey, IndexName, FirstIndexedChangeId, LastIndexedChangeId, timestamp);
        }
    }
}
