namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Statistics
{
	/// <summary>
	/// One statistic of a group: a group statistic (groups and folders combined by an operator), a
	/// top statistic (the top groups of a folder) or a plain one.
	/// </summary>
	public class StatisticsDto
	{
		public StatisticsDto(string id, string name, int color, string schemaName, string statisticsType,
			StatisticsGroupKeyDto[] groupKeys, string[] folders, string @operator, bool? isVisible,
			int? topCount, int? topType, string folderPath)
		{
			Id = id;
			Name = name;
			Color = color;
			SchemaName = schemaName;
			StatisticsType = statisticsType;
			GroupKeys = groupKeys;
			Folders = folders;
			Operator = @operator;
			IsVisible = isVisible;
			TopCount = topCount;
			TopType = topType;
			FolderPath = folderPath;
		}

		public string Id { get; }
		public string Name { get; }
		public int Color { get; }
		public string SchemaName { get; }
		public string StatisticsType { get; }
		public StatisticsGroupKeyDto[] GroupKeys { get; }
		public string[] Folders { get; }
		public string Operator { get; }
		public bool? IsVisible { get; }
		public int? TopCount { get; }
		public int? TopType { get; }
		public string FolderPath { get; }

		public static StatisticsDto CreateGroupStatisticsDto(string id, string name, int color, string schemaName, string statisticsType,
			StatisticsGroupKeyDto[] groupKeys, string[] folders, string @operator, bool isVisible)
		{
			return new StatisticsDto(id, name, color, schemaName, statisticsType, groupKeys, folders, @operator, isVisible, null, null, null);
		}

		public static StatisticsDto CreateTopStatisticsDto(string name, int color, string schemaName, string statisticsType,
			int topCount, int topType, string folderPath)
		{
			return new StatisticsDto(null, name, color, schemaName, statisticsType, null, null, null, null, topCount, topType, folderPath);
		}
	}
}
