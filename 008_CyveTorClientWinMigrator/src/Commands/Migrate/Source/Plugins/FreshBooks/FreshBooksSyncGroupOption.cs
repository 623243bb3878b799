namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks
{
	/// <summary>
	/// Carried to the target settings unchanged.
	/// </summary>
	public enum FreshBooksSyncGroupOption
	{
	}
}
