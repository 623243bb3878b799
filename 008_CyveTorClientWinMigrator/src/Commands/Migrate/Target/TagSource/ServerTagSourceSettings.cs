/*
 * Holds the server identifier for a tag source; the constructor sets it through the same public
 * setter that callers can use later.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{   
    public class ServerTagSourceSettings
    {
        private string _ServerId;
        public ServerTagSourceSettings(string serverId)
        {
            ServerId = serverId;
        }
        public string ServerId
        {
            get { return _ServerId; }
            set { _ServerId = value; }
        }
    }
}
