using System;
using System.Collections.Generic;
using System.Linq;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Statistics
{
	public class StatisticsGroupDto
	{
		public StatisticsGroupDto(int statisticsGroupId, string name, int statisticsGroupType, int displayOrder, int? graphType,
			int groupBy, string timestamp, DateTime updatedTime, IEnumerable<StatisticsDto> statistics)
		{
			StatisticsGroupId = statisticsGroupId;
			Name = name;
			StatisticsGroupType = statisticsGroupType;
			DisplayOrder = displayOrder;
			GraphType = graphType;
			GroupBy = groupBy;
			Timestamp = timestamp;
			UpdatedTime = updatedTime;
			Statistics = statistics.ToArray();
		}

		public int StatisticsGroupId { get; set; }
		public string Name { get; }
		public int StatisticsGroupType { get; }
		public int DisplayOrder { get; }
		public int? GraphType { get; }
		public int GroupBy { get; }
		public string Timestamp { get; set; }
		public DateTime UpdatedTime { get; }
		public StatisticsDto[] Statistics { get; }
	}
}
