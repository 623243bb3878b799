/*
 * Holds the finished result of generating changes for one timeline: its key, the last change id
 * before and after the update, the highest entity id, the changes and a read-only map from entity
 * id to entity key. The constructor derives the "after" values from the change array, so that
 * array must be non-empty and in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using CyveTor.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace CyveTor.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreChangeGeneratorTimelineState
    {
        #region Properties

        public string TimelineKey
        {
            get;
            private set;
        }

        public RandomSequence LastChangeIdBeforeUpdate
        {
            get;
            private set;
        }

        public RandomSequence LastChangeIdAfterUpdate
        {
            get;
            private set;
        }

        public int LastEntityIdAfterUpdate
        {
            get;
            private set;
        }

        public Change[] Changes
        {
            get;
            private set;
        }

        public ReadOnlyDictionary<int, object> EntityKeyByEntityId
        {
            get;
            private set;
        }

        #endregion

        #region Constructors

        public LocalStoreChangeGeneratorTimelineState(string timelineKey, RandomSequence lastChangeIdBeforeUpdate, int lastEntityIdBeforeUpdate,
            Change[] changes, IEnumerable<KeyValuePair<int, object>> entityKeyByEntityId)
        {
            TimelineKey = timelineKey;
            LastChangeIdBeforeUpdate = lastChangeIdBeforeUpdate;
            // Takes the id of the final array element, so the array order decides which change
            // counts as latest; LINQ Last throws on an empty array.
            LastChangeIdAfterUpdate = changes.Last().ChangeId;
            // The entity id never moves backwards: with 7 before and changes on entities 3 and 9
            // the result is 9, while with changes only on entity 2 it stays 7.
            LastEntityIdAfterUpdate = Math.Max(lastEntityIdBeforeUpdate, changes.Max(c => c.EntityId));
            Changes = changes;
            EntityKeyByEntityId = entityKeyByEntityId.ToReadOnlyDictionary();
        }

        #endregion
    }
}
