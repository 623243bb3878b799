/*
 * Immutable row of the reference index: EntityId is the referenced entity, and
 * ReferencedByEntityId is the entity whose field holds it.
 */
namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReference
{
    public class EntityReferenceItem
    {
        public EntityReferenceItem(int entityId, int referencedByEntityId)
        {
            EntityId = entityId;
            ReferencedByEntityId = referencedByEntityId;
        }

        public int EntityId { get; private set; }
        public int ReferencedByEntityId { get; private set; }
    }
}
