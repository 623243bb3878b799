namespace CyveTor.Client.Synchronization
{
    /// <summary>
    /// One timeline schema a server synchronizes, for timelines of the given home.
    /// </summary>
    public class SettingsServerTimeline
    {
        public string SchemaName { get; set; }
        public string Home { get; set; } = TimelineHome.Device;

        public bool Includes(string schemaName, string timelineHome)
        {
            return SchemaName == schemaName && Home == timelineHome;
        }
    }
}
