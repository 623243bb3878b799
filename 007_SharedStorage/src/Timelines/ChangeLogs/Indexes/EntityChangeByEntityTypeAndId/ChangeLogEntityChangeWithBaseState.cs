namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId
{
    /// <summary>
    /// The latest change of one entity together with the entity's values before the log's first
    /// change to it (null when the log created it), which a merge takes as the common base.
    /// </summary>
    public class ChangeLogEntityChangeWithBaseState
    {
        public ChangeLogEntityChangeWithBaseState(int entityId, string entityType, int currentChangeSequence, ChangeType currentChangeType, EntityValues baseState)
        {
            EntityId = entityId;
            EntityType = entityType;
            CurrentChangeSequence = currentChangeSequence;
            CurrentChangeType = currentChangeType;
            BaseState = baseState;
        }

        public int EntityId { get; }

        public string EntityType { get; }

        public int CurrentChangeSequence { get; }

        public ChangeType CurrentChangeType { get; }

        public EntityValues BaseState { get; }
    }
}
