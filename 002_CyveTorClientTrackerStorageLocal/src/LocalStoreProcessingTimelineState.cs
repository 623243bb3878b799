/*
 * Mutable working state while changes are generated for one timeline, seeded from that timeline's
 * last change id and entity id. Callers draw fresh ids from UpdateLastChangeId and
 * UpdateLastEntityId, record changes with AddChange, and look up earlier group changes by group
 * key and the latest change per activity id. GetChanges and GetEntityKeysByEntityIds yield the
 * change array and pairs that LocalStoreChangeGeneratorTimelineState's constructor takes, and
 * AddChange and SetGroupChange both write into the shared entity-key map and group cache.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Helpers;
using CyveTor.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace CyveTor.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreProcessingTimelineState
    {
        #region Fields

        /// <summary>
        /// Timeline, TimelineKey and TimelineSchema are all read from this stored instance.
        /// </summary>
        private readonly Timeline _timelineBeforeUpdate;

        private readonly Dictionary<int, object> _entityKeyByEntityId = new Dictionary<int, object>();
        private readonly List<Change> _changes = new List<Change>();
        /// <summary>
        /// A key may map to null through SetGroupChange, so TryGetGroupChangeByGroupKey can return
        /// true with a null change.
        /// </summary>
        private readonly Dictionary<string, Change> _groupChangeCache = new Dictionary<string, Change>();
        private readonly Dictionary<int, Change> _lastChangeByActivityId = new Dictionary<int, Change>();

        /// <summary>
        /// Null when the timeline had no previous change id; UpdateLastChangeId handles that case.
        /// </summary>
        private RandomSequence _lastChangeId;
        private int _lastEntityId;

        #endregion

        #region Properties

        public RandomSequence LastChangeIdBeforeUpdate
        {
            get;
        }

        public int LastEntityIdBeforeUpdate
        {
            get;
        }

        public Timeline Timeline => _timelineBeforeUpdate;

        public string TimelineKey => _timelineBeforeUpdate.TimelineKey;

        public ChangeLogSchema TimelineSchema => _timelineBeforeUpdate.Schema;

        public bool ContainsChanges
        {
            // Only AddChange adds to this list; SetGroupChange alone leaves it false.
            get { return _changes.Any(); }
        }

        #endregion

        #region Constructors

        public LocalStoreProcessingTimelineState(Timeline timeline)
        {
            _timelineBeforeUpdate = timeline;
            LastChangeIdBeforeUpdate = timeline.GetLastChangeId();
            _lastChangeId = LastChangeIdBeforeUpdate;
            LastEntityIdBeforeUpdate = timeline.EntityId;
            _lastEntityId = LastEntityIdBeforeUpdate;
        }

        #endregion

        #region Timeline

        public Change[] GetChanges()
        {
            // Returns a copy, so later AddChange calls do not alter an array already handed out.
            return _changes.ToArray();
        }

        #endregion

        #region Entity key by entity id

        public object GetEntityKeyByEntityId(int entityId)
        {
            // Yields null for an entity id that was never recorded.
            return _entityKeyByEntityId.GetValueOrDefault(entityId);
        }

        public KeyValuePair<int, object>[] GetEntityKeysByEntityIds()
        {
            return _entityKeyByEntityId.ToArray();
        }

        #endregion

        #region Group change cache

        public bool TryGetGroupChangeByGroupKey(string groupKey, out Change change)
        {
            return _groupChangeCache.TryGetValue(groupKey, out change);
        }

        public void SetGroupChange(string groupKey, Change change)
        {
            _groupChangeCache[groupKey] = change;

            // A null change is still cached under the group key but adds no entity-key entry.
            if (change != null)
            {
                _entityKeyByEntityId[change.EntityId] = groupKey;
            }
        }

        #endregion

        #region Latest change and entity id

        public RandomSequence UpdateLastChangeId()
        {
            // Every call advances the id even if the caller discards it: the first call on a
            // timeline without changes creates a new sequence, later calls step from the previous
            // value.
            _lastChangeId = _lastChangeId == null ? RandomSequence.CreateNew() : _lastChangeId.Next();

            return _lastChangeId;
        }

        public int UpdateLastEntityId()
        {
            // Starting from a timeline EntityId of 5, successive calls return 6, 7, 8.
            _lastEntityId++;
            return _lastEntityId;
        }

        #endregion

        #region Adding a change

        public void AddChange(Change change, object entityKey)
        {
            _changes.Add(change);
            // A later change on the same entity id replaces the earlier entity key.
            _entityKeyByEntityId[change.EntityId] = entityKey;

            if (change.EntityType == EntityTypes.Group)
            {
                // Group changes must come with a string entity key, otherwise this cast throws.
                _groupChangeCache[(string)entityKey] = change;
            }
        }

        #endregion

        #region LastChangeByActivityId collection

        public Change GetLastChangeByActivityId(int activityId)
        {
            return _lastChangeByActivityId.GetValueOrDefault(activityId);
        }

        public void SetLastChangeByActivityId(int activityId, Change change)

        {
            // Replaces any earlier change for the activity, keeping only the latest.
            _lastChangeByActivityId[activityId] = change;
        }

        public IEnumerable<Change> GetLastActivityChanges()
        {
            // Returns the live dictionary values rather than a copy, so later
            // SetLastChangeByActivityId calls show through.
            return _lastChangeByActivityId.Values;
        }

        #endregion
    }
}
