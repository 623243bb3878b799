using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Server;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Server
{
    /// <summary>
    /// A server as the settings keep it; the password stays encrypted.
    /// </summary>
    public class SettingsServerDto
    {
        public string Id { get; set; }
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool SyncTagsFromServer { get; set; }
        public ApproveServerTagsType ApproveServerTagsType { get; set; }
    }
}
