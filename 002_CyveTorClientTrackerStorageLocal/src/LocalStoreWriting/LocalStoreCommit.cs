namespace CyveTor.Client.Tracker.LocalStoreWriting
{
    /// <summary>
    /// What one commit to one timeline removed, created or changed.
    /// </summary>
    public class LocalStoreCommit
    {
        public LocalStoreCommit(LocalStoreActivityKey[] deletedActivityKeys, LocalStoreActivity[] createdAndModifiedActivities)
        {
            DeletedActivityKeys = deletedActivityKeys;
            CreatedAndModifiedActivities = createdAndModifiedActivities;
        }

        public LocalStoreActivityKey[] DeletedActivityKeys { get; }

        public LocalStoreActivity[] CreatedAndModifiedActivities { get; }
    }
}
