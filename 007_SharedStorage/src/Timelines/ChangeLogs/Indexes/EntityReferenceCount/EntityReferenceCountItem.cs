namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount
{
    /// <summary>
    /// How many entities point to one entity.
    /// </summary>
    public class EntityReferenceCountItem
    {
        public EntityReferenceCountItem(int entityId, int referenceCount)
        {
            EntityId = entityId;
            ReferenceCount = referenceCount;
        }

        public int EntityId { get; }

        public int ReferenceCount { get; }
    }
}
