using System.Collections.Generic;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes
{
    /// <summary>
    /// Which indexes a change log of each kind may have: a public log is read by entity id, key
    /// and reference count, a private log is merged by entity type and id and read by key, a
    /// merge log is read by key while it is built.
    /// </summary>
    public static class ChangeLogIndexes
    {
        private static readonly Dictionary<ChangeLogType, string[]> AllValid = new Dictionary<ChangeLogType, string[]>
        {
            [ChangeLogType.Public] = new[] { ChangeLogEntityChangeByEntityIdIndex.Name, ChangeLogEntityKeyIndex.Name, ChangeLogEntityReferenceCountIndex.Name },
            [ChangeLogType.Private] = new[] { ChangeLogEntityChangeByEntityTypeAndIdIndex.Name, ChangeLogEntityKeyIndex.Name },
            [ChangeLogType.Merge] = new[] { ChangeLogEntityKeyIndex.Name },
            [ChangeLogType.Undo] = new string[0],
        };

        public static string[] GetAllValid(ChangeLogType changeLogType)
        {
            return AllValid[changeLogType];
        }

        /// <summary>
        /// The sequence an index of the change log is kept up to: the public log's entity key
        /// index of a timeline whose private log continues from an older public change stops
        /// there, as lookups through the private log read it only up to that point. Null means
        /// the end of the log.
        /// </summary>
        public static int? GetDefaultMaxSequence(string indexName, string changeLogKey, Timeline timeline)
        {
            if (indexName == ChangeLogEntityKeyIndex.Name && changeLogKey == timeline.PublicChangeLogKey && timeline.PrivateChangeLog?.ContinuesFrom != null)
                return timeline.PrivateChangeLog.ContinuesFrom.Sequence;
            return null;
        }
    }
}
