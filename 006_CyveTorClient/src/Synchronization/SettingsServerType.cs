namespace CyveTor.Client.Synchronization
{
    /// <summary>
    /// A primary server holds the masters of this device's timelines; a replication server only
    /// receives copies of the local masters.
    /// </summary>
    public enum SettingsServerType
    {
        Primary,
        Replication
    }
}
