using System;
using System.Linq;
using CyveTor.Storage;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>
    /// Immutable state of a change log: the committed range of change ids, the change it continues
    /// from, the highest entity id used, its lock and its stored timestamp. The changes themselves
    /// are stored apart, under the change log key.
    /// </summary>
    public class ChangeLog
    {
        private ChangeLog(string changeLogKey, RandomSequenceRange commitedRange, RandomSequence continuesFrom, int entityId, string changeLogLockKey, RandomSequence timestamp)
        {
            ChangeLogKey = changeLogKey;
            CommitedRange = commitedRange;
            ContinuesFrom = continuesFrom;
            EntityId = entityId;
            ChangeLogLockKey = changeLogLockKey;
            Timestamp = timestamp;
        }

        public string ChangeLogKey { get; }

        /// <summary>
        /// First and last change id held; null while the log holds none.
        /// </summary>
        public RandomSequenceRange CommitedRange { get; }

        /// <summary>
        /// The change just before this log's first one: the public tip a private log was started
        /// from, or the last change removed from the start of the log.
        /// </summary>
        public RandomSequence ContinuesFrom { get; }

        public int EntityId { get; }

        public string ChangeLogLockKey { get; }

        /// <summary>
        /// Null until the log is first saved.
        /// </summary>
        public RandomSequence Timestamp { get; }

        /// <summary>
        /// The last change removed from the start of a public log, after which a replica can no
        /// longer read from the beginning.
        /// </summary>
        public RandomSequence LastGarbageCollectedChangeId => ContinuesFrom;

        public static ChangeLog CreateEmpty(string changeLogKey)
        {
            return new ChangeLog(changeLogKey, null, null, 0, null, null);
        }

        public static ChangeLog CreateFromValues(string changeLogKey, RandomSequenceRange commitedRange, RandomSequence continuesFrom, int entityId, string changeLogLockKey, RandomSequence timestamp)
        {
            return new ChangeLog(changeLogKey, commitedRange, continuesFrom, entityId, changeLogLockKey, timestamp);
        }

        public ChangeLog AddChanges(Change[] changes)
        {
            return AddChanges(changes, ContinuesFrom, EntityId);
        }

        /// <summary>
        /// Changes must come in ascending sequence order after the current end; the entity id
        /// becomes the highest of the given one, the current one and those of the changes.
        /// </summary>
        public ChangeLog AddChanges(Change[] changes, RandomSequence continuesFrom, int entityId)
        {
            var to = CommitedRange?.To;
            foreach (var change in changes)
            {
                if (to != null && change.ChangeId.Sequence <= to.Sequence)
                    throw new InvalidOperationException($"Change '{change.ChangeId}' does not follow change '{to}' in change log '{ChangeLogKey}'.");
                to = change.ChangeId;
            }

            var range = changes.Length == 0
                ? CommitedRange
                : new RandomSequenceRange(CommitedRange?.From ?? changes[0].ChangeId, to);
            var maxEntityId = Math.Max(Math.Max(EntityId, entityId), changes.Length == 0 ? 0 : changes.Max(c => c.EntityId));

            return new ChangeLog(ChangeLogKey, range, continuesFrom, maxEntityId, ChangeLogLockKey, Timestamp);
        }

        public ChangeLog SetCommitedRange(RandomSequenceRange commitedRange, RandomSequence continuesFrom)
        {
            return new ChangeLog(ChangeLogKey, commitedRange, continuesFrom, EntityId, ChangeLogLockKey, Timestamp);
        }

        public ChangeLog LockChangeLog(string changeLogLockKey)
        {
            return new ChangeLog(ChangeLogKey, CommitedRange, ContinuesFrom, EntityId, changeLogLockKey, Timestamp);
        }

        public ChangeLog UnlockChangeLog()
        {
            return new ChangeLog(ChangeLogKey, CommitedRange, ContinuesFrom, EntityId, null, Timestamp);
        }

        public ChangeLog SetTimestamp(RandomSequence timestamp)
        {
            return new ChangeLog(ChangeLogKey, CommitedRange, ContinuesFrom, EntityId, ChangeLogLockKey, timestamp);
        }

        public override bool Equals(object obj)
        {
            var other = obj as ChangeLog;
            return other != null &&
                   ChangeLogKey == other.ChangeLogKey &&
                   Equals(CommitedRange, other.CommitedRange) &&
                   Equals(ContinuesFrom, other.ContinuesFrom) &&
                   EntityId == other.EntityId &&
                   ChangeLogLockKey == other.ChangeLogLockKey &&
                   Equals(Timestamp, other.Timestamp);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = ChangeLogKey?.GetHashCode() ?? 0;
                hashCode = (hashCode * 397) ^ (CommitedRange?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (Timestamp?.GetHashCode() ?? 0);
                return hashCode;
            }
        }
    }
}
