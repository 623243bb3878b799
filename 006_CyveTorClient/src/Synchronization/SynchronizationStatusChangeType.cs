namespace CyveTor.Client.Synchronization
{
    public enum SynchronizationStatusChangeType
    {
        Started,
        ProgressChanged,
        Completed,
        ErrorOccured
    }
}
