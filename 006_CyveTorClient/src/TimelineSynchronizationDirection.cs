namespace CyveTor.Client
{
    public enum TimelineSynchronizationDirection
    {
        RemoteToLocal,
        LocalToRemote
    }
}
