namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId
{
    /// <summary>
    /// The latest change of one entity in a change log.
    /// </summary>
    public class ChangeLogEntityChange
    {
        public ChangeLogEntityChange(int entityId, int currentChangeSequence, ChangeType currentChangeType)
        {
            EntityId = entityId;
            CurrentChangeSequence = currentChangeSequence;
            CurrentChangeType = currentChangeType;
        }

        public int EntityId { get; }

        public int CurrentChangeSequence { get; }

        public ChangeType CurrentChangeType { get; }
    }
}
