/*
 * Links an integer TimelineId and ServerId to the server-side timeline id, which is kept as a
 * string, and stores an update state key.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Server
{
	public class SourceTimelineShare
	{
		public int TimelineShareId { get; set; }
		public int ServerId { get; set; }
		public int TimelineId { get; set; }
		public string ServerTimelineId { get; set; }
		public string UpdateStateKey { get; set; }
	}
}
