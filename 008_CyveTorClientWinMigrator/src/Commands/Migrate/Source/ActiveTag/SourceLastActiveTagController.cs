namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag
{
	public class SourceLastActiveTagController
	{
		public string ControllerName { get; set; }
	}
}
