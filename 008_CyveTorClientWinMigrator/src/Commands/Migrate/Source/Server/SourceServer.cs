/*
 * Connection and tag-sync settings for one server, keyed by ServerId, a value that
 * SourceServerDocument and SourceTimelineShare also carry.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Server
{
	public class SourceServer
	{
		public int ServerId { get; set; }
		public string Url { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }

		public bool SyncTagsFromServer { get; set; }
		public ApproveServerTagsType ApproveServerTagsType { get; set; }
	}
}
