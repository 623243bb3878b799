namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Server
{
	/// <summary>
	/// Carried to the target as its number only.
	/// </summary>
	public enum ApproveServerTagsType
	{
	}
}
