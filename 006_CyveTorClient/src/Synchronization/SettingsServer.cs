namespace CyveTor.Client.Synchronization
{
    /// <summary>
    /// A server as the settings hold it. Without an authentication token the server is called
    /// anonymously, or with the Windows credentials when its authentication type is ntlm.
    /// </summary>
    public class SettingsServer
    {
        public string Id { get; set; }
        public string Url { get; set; }
        public string Username { get; set; }
        public string AuthenticationType { get; set; }
        public string AuthenticationToken { get; set; }
        public bool IsSyncPaused { get; set; }
        public int? SyncInterval { get; set; }
        public SettingsServerType ServerType { get; set; }
        public SettingsServerTimeline[] Timelines { get; set; } = new SettingsServerTimeline[0];
        public bool PublishScreenshots { get; set; }
    }
}
