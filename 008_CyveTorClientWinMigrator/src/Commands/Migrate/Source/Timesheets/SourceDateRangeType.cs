namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
	/// <summary>
	/// Carried to the target as its number only.
	/// </summary>
	public enum SourceDateRangeType
	{
	}
}
