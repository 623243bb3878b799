using Shared.Storage.Entities;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// A single entry in the entity source map. Mapping from outside identifier (<see cref="EntitySourceId"/>) to internal
    /// identifiers. This gives each entity a unique numeric identifier.
    /// </summary>
    /// <remarks>
    /// Note that we always assume that <see cref="EntitySourceId"/> is unique across both <see cref="EntityKind"/>s.
    /// </remarks>
    public class EntitySourceMapEntry
    {
        #region Instance fields and constructors

        /// <summary>
        /// Only the source id is checked for null; the type id, entity id and change sequence are
        /// stored as given, so callers must supply valid values.
        /// </summary>
        public EntitySourceMapEntry(byte entityTypeId, string entitySourceId, int entityId, int currentChangeSequence)
        {
            if (entitySourceId == null)
                throw new System.ArgumentNullException("entitySourceId");

            EntityTypeId = entityTypeId;
            EntitySourceId = entitySourceId;
            EntityId = entityId;
            CurrentChangeSequence = currentChangeSequence;
        }

        /// <summary>
        /// Entity type identifier. This is same as <see cref="EntityKind.GetEntityTypeId"/>.
        /// </summary>
        public byte EntityTypeId { get; }

        /// <summary>
        /// Entity source identifier. E.g. &lt;device guid&gt; - &lt;integer id&gt; for <see cref="Timeline"/>s.
        /// </summary>
        public string EntitySourceId { get; }

        /// <summary>
        /// Internal numeric identifier that the map assigns to this entity in place of the source
        /// id.
        /// </summary>
        public int EntityId { get; }

        /// <summary>
        /// Change sequence recorded for this entity; the entry is immutable, so a new sequence
        /// needs a new entry.
        /// </summary>
        public int CurrentChangeSequence { get; }

        #endregion
    }
}
