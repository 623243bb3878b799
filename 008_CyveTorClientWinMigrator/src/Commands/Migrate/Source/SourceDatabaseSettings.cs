namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
	/// <summary>
	/// JSON value of the newest DatabaseSetting row.
	/// </summary>
	public class SourceDatabaseSettings
	{
		public string DatabaseId { get; set; }

		public string InstanceName { get; set; }

		public bool? IsDefaultInstanceName { get; set; }
	}
}
