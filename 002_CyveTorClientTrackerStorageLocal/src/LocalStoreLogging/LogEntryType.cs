namespace CyveTor.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public enum LogEntryType
    {
        Trace,
        Error
    }
}
