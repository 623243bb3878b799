namespace CyveTor.Client.Synchronization
{
    public static class TimelineHome
    {
        public const string Device = "device";
    }
}
