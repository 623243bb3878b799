namespace CyveTor.Client.Synchronization
{
    /// <summary>
    /// What synchronization does with a server copy kept in the older update protocol.
    /// </summary>
    public enum LegacyServerTimelineAction
    {
        Keep,
        Delete
    }
}
