/*
 * Converts statistics read from the source database into statistics group DTOs for the migration
 * target. MigrateStatisticsGroups loads the source tables into arrays once. It then walks each
 * main statistics group and classifies each of its statistics as a group statistic, a top
 * statistic or a plain one. Timeline type names, group names and folder paths are resolved through
 * the private helpers. Group and folder details are fetched from the reader per statistic, as
 * needed.
 */
namespace Encryption {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using Oblatix.CyveTor.Shared;
	using Oblatix.CyveTor.Shared.Helpers;
	using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
	using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Statistics;
	using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Core;
	using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
	using Shared.Storage.Reporting;
	using Shared.Storage.Timelines.ChangeLogs.Schema;
	internal static class StatisticsMapper {
		/// <summary>
		/// Two-way map between the top-statistics enum and its stored text, filled once by the
		/// static constructor; GetTopType reads it from the text side.
		/// </summary>
		private static readonly BiDictionary<TopStatisticsType, string> topTypes;
		static StatisticsMapper() {
			BiDictionary<TopStatisticsType, string> types = new BiDictionary<TopStatisticsType, string>();
			types.Add(TopStatisticsType.Primary, StringResources.ReadString(1917));
			types.Add(TopStatisticsType.Secondary, StringResources.ReadString(1922));
			types.Add(TopStatisticsType.Tertiary, StringResources.ReadString(1927));
			types.Add(TopStatisticsType.Quaternary, StringResources.ReadString(1932));
			topTypes = types;
		}
		public static StatisticsGroupDto[] MigrateStatisticsGroups(SourceDatabaseReader reader, CancellationToken cancellationToken) {
			// All source rows are materialized up front, so the per-statistic lookups below search
			// in-memory arrays rather than enumerating the reader again.
			SourceDbStatisticsGroup[] statisticsGroups = reader.EnumerateMainStatisticsGroups(cancellationToken).ToArray();
			SourceDbStatistics[] statistics = reader.EnumerateStatistics(cancellationToken).ToArray();
			SourceDbTopStatistics[] topStatistics = reader.EnumerateTopStatistics(cancellationToken).ToArray();
			SourceDbGroupStatistics[] groupStatistics = reader.EnumerateGroupStats(cancellationToken).ToArray();
			SourceDbGroupStatisticsGroup[] groupStatisticsGroups = reader.EnumerateStatisticsGroups(cancellationToken).ToArray();
			SourceTimeline[] timelines = reader.GetTimelines(cancellationToken).ToArray();
			List<StatisticsGroupDto> result = new List<StatisticsGroupDto>();
			for (Int32 index = 0; index < statisticsGroups.Length; index++) {
				SourceDbStatisticsGroup group = statisticsGroups[index];
				List<StatisticsDto> statisticsDtos = new List<StatisticsDto>();
				foreach (SourceDbStatistics statistic in statistics.Where(s => group.StatisticsGroupId == s.StatisticsGroupId)) {
					// A statistic is matched to its group row and its top row by sharing its
					// StatisticsId. If both exist, the group branch below wins; if neither does, a
					// plain DTO with no type name, keys or folders is produced.
					SourceDbGroupStatistics groupStatistic = groupStatistics.FirstOrDefault(g => g.GroupStatisticsId == statistic.StatisticsId);
					SourceDbTopStatistics topStatistic = topStatistics.FirstOrDefault(t => t.TopStatisticsId == statistic.StatisticsId);
					SourceTimeline timeline = timelines.FirstOrDefault(t => t.TimelineId == statistic.TimelineId);
					// A statistic whose timeline id matches no timeline keeps a null type name. A
					// timeline whose type matches no schema makes GetTimelineTypeName throw, which
					// stops the whole migration.
					String timelineTypeName = timeline != null ? GetTimelineTypeName(timeline) : null;
					if (groupStatistic != null) {
						SourceDbGroupStatisticsGroup[] statisticGroups = groupStatisticsGroups.Where(g => g.GroupStatisticsId == statistic.StatisticsId).ToArray();
						Int32[] groupIds = statisticGroups.Where(g => g.GroupId != null).Select(g => g.GroupId.Value).ToArray();
						Int32[] folderIds = statisticGroups.Where(g => g.FolderId != null).Select(g => g.FolderId.Value).ToArray();
						// The reader is called only when there are ids, so an empty link set
						// yields no groups and no group query.
						SourceGroup[] groups = groupIds.Any() ? reader.GetGroups(groupIds, cancellationToken).ToArray() : new SourceGroup[0];
						Int32[] groupFolderIds = groups.Where(g => g.FolderId != null).Select(g => g.FolderId.Value).ToArray();
						// Folders referenced by groups and folders linked directly are fetched in
						// one call and keyed by id. For example, groups in folders 3 and 5 plus a
						// direct link to folder 5 query ids 3 and 5 once.
						Dictionary<Int32, String> folderPaths = groupFolderIds.Any() || folderIds.Any()
							? reader.GetFolders(groupFolderIds.Union(folderIds).Distinct().ToArray(), cancellationToken).ToDictionary(f => f.FolderId, f => GetFolderPath(timelineTypeName, f))
							: new Dictionary<Int32, String>();

						// Each key pairs the group's display name with a group type derived from
						// its folder path. A group without a folder, or whose folder is missing
						// from the dictionary, passes a null path.
						StatisticsGroupKeyDto[] groupKeys = groups.Select(g => new StatisticsGroupKeyDto(
							GetGroupName(timelineTypeName, g),
							(Int32)ReportGroupTypeMap.GetGroupType(timelineTypeName, null, g.FolderId == null ? null : folderPaths.GetValueOrDefault(g.FolderId.Value)))
						).ToArray();

						String[] folders = folderIds.Select(id => folderPaths.GetValueOrDefault(id)).ToArray();

						statisticsDtos.Add(StatisticsDto.CreateGroupStatisticsDto(
							Guid.NewGuid().ToString(), statistic.Name, statistic.Color, timelineTypeName,
							statistic.StatisticsType, groupKeys, folders, groupStatistic.Operator, statistic.IsVisible));
					}
					else if (topStatistic != null) {
						// Single requires the reader to return exactly one folder for the id and
						// throws otherwise.
						String folderPath = topStatistic.FolderId == null ? null : GetFolderPath(timelineTypeName, reader.GetFolders(new[] { topStatistic.FolderId.Value }, cancellationToken).Single());
						// Like the group branch, this call uses the looked-up type name, so a
						// top statistic whose timeline id matches no timeline gets a null type
						// name.
						statisticsDtos.Add(StatisticsDto.CreateTopStatisticsDto(statistic.Name, statistic.Color, timelineTypeName,
							statistic.StatisticsType, topStatistic.TopCount, GetTopType(topStatistic.TopType), folderPath));
					}
					else {
						statisticsDtos.Add(new StatisticsDto(null, statistic.Name, statistic.Color, null,
							statistic.StatisticsType, null, null, null, null, null, null, null));
					}
				}
				// Id 0 and the current local time are set here rather than taken from the source
				// row.
				StatisticsGroupDto groupDto = new StatisticsGroupDto(0, group.Name,
					group.StatisticsGroupType, group.DisplayOrder, group.GraphType, group.GroupBy,
					null, DateTime.Now, statisticsDtos);
				result.Add(groupDto);
			}
			return result.ToArray();
		}
		private static String GetGroupName(String timelineTypeName, SourceGroup group) {
			String name;
			String secondValue;
			String thirdValue;
			KeyValuePair<String, Object>[] values;

			// Only the name output is used; the other outputs are discarded.
			EntityValueFactory.CreateGroupValues(timelineTypeName, group, out name, out secondValue, out thirdValue, out values);
			return name;
		}
		private static String GetFolderPath(String timelineTypeName, SourceFolder folder) {
			String path;
			String secondValue;
			String thirdValue;

			EntityValueFactory.CreateFolderValues(timelineTypeName, folder, out path, out secondValue, out thirdValue);
			return path;
		}
		private static Int32 GetTopType(String topType) {
			// Converts the stored top-type text back to its enum through the map and returns the
			// enum's integer value, so Secondary gives 1.
			return (Int32)topTypes[topType];
		}
		private static String GetTimelineTypeName(SourceTimeline timeline) {
			// Matching ignores case, but the schema's own type name is returned, so stored names
			// come out in the schema's spelling.
			ChangeLogSchema schema = ChangeLogSchemas.All.FirstOrDefault(s => s.Type.Name.EqualsIgnoringCase(timeline.TypeName));
			if (schema == null) {
				throw new InvalidOperationException(String.Format(StringResources.ReadString(1838), timeline.TypeName));
			}
			return schema.Type.Name;
		}
		private enum TopStatisticsType {
			Primary,
			Secondary,
			Tertiary,
			Quaternary,
		}
	}
}
