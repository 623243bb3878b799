using System;
using CyveTor.Storage;
using Newtonsoft.Json;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>
    /// One entry of a change log. NewValues hold the entity's whole state after the change and
    /// OldValues its state before it; a create has empty old values, and a delete keeps the last
    /// state in both.
    /// </summary>
    public class Change
    {
        [JsonConstructor]
        private Change(string id, ChangeType type, string entityType, int entityId, EntityValues newValues, EntityValues oldValues)
            : this(RandomSequence.Parse(id), type, entityType, entityId, newValues, oldValues)
        {
        }

        private Change(RandomSequence changeId, ChangeType changeType, string entityType, int entityId, EntityValues newValues, EntityValues oldValues)
        {
            ChangeId = changeId;
            ChangeType = changeType;
            EntityType = entityType;
            EntityId = entityId;
            NewValues = newValues ?? EntityValues.Empty;
            OldValues = oldValues ?? EntityValues.Empty;
        }

        [JsonIgnore]
        public RandomSequence ChangeId { get; }

        [JsonProperty("id")]
        private string Id => ChangeId.Format();

        [JsonProperty("type")]
        public ChangeType ChangeType { get; }

        [JsonProperty("entityType")]
        public string EntityType { get; }

        [JsonProperty("entityId")]
        public int EntityId { get; }

        [JsonProperty("newValues")]
        public EntityValues NewValues { get; }

        [JsonProperty("oldValues")]
        public EntityValues OldValues { get; }

        public static Change CreateNew(RandomSequence changeId, string entityType, int entityId, EntityValues values)
        {
            return new Change(changeId, ChangeType.Create, entityType, entityId, values, EntityValues.Empty);
        }

        /// <summary>
        /// Null when the new values equal the current ones; the id is then not drawn.
        /// </summary>
        public Change CreateUpdate(Func<RandomSequence> getNextChangeId, EntityValues newValues)
        {
            if (NewValues.ValueEquals(newValues))
                return null;
            return new Change(getNextChangeId(), ChangeType.Update, EntityType, EntityId, newValues, NewValues);
        }

        public Change CreateUpdate(RandomSequence changeId, EntityValues newValues)
        {
            return CreateUpdate(() => changeId, newValues);
        }

        public Change CreateDelete(RandomSequence changeId)
        {
            return new Change(changeId, ChangeType.Delete, EntityType, EntityId, NewValues, NewValues);
        }

        /// <summary>
        /// The change that reverts this one: a create becomes a delete, a delete a create of the
        /// last state, and an update swaps old and new values.
        /// </summary>
        public Change CreateUndo(RandomSequence changeId)
        {
            switch (ChangeType)
            {
                case ChangeType.Create:
                    return new Change(changeId, ChangeType.Delete, EntityType, EntityId, NewValues, NewValues);
                case ChangeType.Delete:
                    return new Change(changeId, ChangeType.Create, EntityType, EntityId, OldValues, EntityValues.Empty);
                default:
                    return new Change(changeId, ChangeType.Update, EntityType, EntityId, OldValues, NewValues);
            }
        }

        /// <summary>
        /// The same change under another id, as when a change moves to another change log.
        /// </summary>
        public Change WithChangeId(RandomSequence changeId)
        {
            return new Change(changeId, ChangeType, EntityType, EntityId, NewValues, OldValues);
        }

        public Change WithValues(EntityValues newValues, EntityValues oldValues)
        {
            return new Change(ChangeId, ChangeType, EntityType, EntityId, newValues, oldValues);
        }
    }
}
