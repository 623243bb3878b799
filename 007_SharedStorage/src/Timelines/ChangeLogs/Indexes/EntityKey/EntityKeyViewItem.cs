/*
 * Immutable pair of an entity id and its current change sequence, like EntityKeyItem but without
 * the entity type and key hash.
 */
namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey
{
    public class EntityKeyViewItem
    {
        public EntityKeyViewItem(int currentChangeSequence, int entityId)
        {
            CurrentChangeSequence = currentChangeSequence;
            EntityId = entityId;
        }

        public int CurrentChangeSequence { get; private set; }
        public int EntityId { get; private set; }
    }
}
