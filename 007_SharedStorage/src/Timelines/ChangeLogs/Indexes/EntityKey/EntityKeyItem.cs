/*
 * Immutable record tying an entity type and key hash to the entity's id and current change
 * sequence, all set once in the constructor.
 */
namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey
{
    /// <summary>
    /// The setters are private, so an instance never changes after construction.
    /// </summary>
    public class EntityKeyItem
    {
        public EntityKeyItem(string entityType, string entityKeyHash, int currentChangeSequence, int entityId)
        {
            EntityType = entityType;
            EntityKeyHash = entityKeyHash;
            CurrentChangeSequence = currentChangeSequence;
            EntityId = entityId;
        }

        public string EntityType { get; private set; }
        public string EntityKeyHash { get; private set; }
        public int CurrentChangeSequence { get; private set; }
        public int EntityId { get; private set; }
    }
}
