namespace CyveTor.Client.Synchronization
{
    public enum SynchronizationEntityType
    {
        Timeline,
        Screenshots
    }
}
