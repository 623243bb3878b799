namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag
{
	public class SourceLastStopwatchTag
	{
		public string[] LastTags { get; set; }

		public string LastNotes { get; set; }
	}
}
