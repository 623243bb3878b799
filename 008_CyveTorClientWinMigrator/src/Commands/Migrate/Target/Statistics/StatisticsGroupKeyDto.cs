namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Statistics
{
	/// <summary>
	/// A group a statistic counts, by name and report group type.
	/// </summary>
	public class StatisticsGroupKeyDto
	{
		public StatisticsGroupKeyDto(string name, int groupType)
		{
			Name = name;
			GroupType = groupType;
		}

		public string Name { get; }

		public int GroupType { get; }
	}
}
