namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
	using System.Collections.Generic;
	using System.Data.SqlServerCe;
	using System.IO;
	using System.Threading;

	using Oblatix.CyveTor.Shared;
	using Oblatix.CyveTor.Shared.Database;
	using Oblatix.CyveTor.Shared.Profiling;

	using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Statistics;

	using Shared.Data.Querying;

	public partial class SourceDatabaseReader
	{
#if STATISTICS_ACTIVITY_LAYOUT // another version's readers: their rows do not fit SourceActivity and SourceDbGroupStatisticsGroup (see README)
		/// <summary>
		/// This is an iterator, so the connection opens only when enumeration starts. It is
		/// disposed when enumeration completes or the enumerator is disposed early.
		/// </summary>
		public IEnumerable<SourceActivity> EnumerateActivities(int limit, CancellationToken cancellationToken)
		{
			// The connection is opened before the profiler task starts, so only the query is
			// timed. The other readers also time the connection open.
			using (var connection = this.OpenConnection(cancellationToken))
			using (Profiler.Task(QueryNames.SelectMigrationActivities))
			{
				cancellationToken.ThrowIfCancellationRequested();
                foreach (var values in connection.EnumerateValues(
					QueryNames.SelectMigrationActivities,
					limit))
				{
					// Checking once per row lets a cancellation stop a long read between rows, not
					// just before the query.
					cancellationToken.ThrowIfCancellationRequested();
					// The column indexes must follow the select order of
					// SelectMigrationActivities.
					var activity = new SourceActivity
						                   {
							                   ActivityId = values[0].AsInt32(),
							                   GroupStatisticsId = values[1].AsInt32(),
							                   Timestamp = values[2].AsDateTime(),
												Utc = values[3].AsDateTime()
						                   };
				    int? dataLength = values[4].AsNullableInt32();
					// A lifted comparison on a null length is false, so a null or zero length
					// leaves DataStream null rather than holding an empty stream.
					if (dataLength > 0)
					{
						var data = (byte[])values[5];
						activity.DataStream = new MemoryStream();
						{
							// Only the first dataLength bytes are copied, so the blob must be at
							// least that long or Write throws. The stream's position is left at
							// the end, so readers must seek back to 0 first.
							activity.DataStream.Write(data, 0, dataLength.Value);
						}
					}

					yield return activity;
				}
			}
		}
#endif

		public IEnumerable<SourceDbGroupStatistics> EnumerateGroupStats(CancellationToken cancellationToken)
		{
			using (Profiler.Task(QueryNames.SelectMigrationGroupStats))
			using (var connection = this.OpenConnection(cancellationToken))
			{
				cancellationToken.ThrowIfCancellationRequested();
				foreach (var values in connection.EnumerateValues(QueryNames.SelectMigrationGroupStats))
				{
					cancellationToken.ThrowIfCancellationRequested();
					yield return new SourceDbGroupStatistics
						             {
							             GroupStatisticsId =
								             values[0].AsInt32(),
						             Operator =
							             values[1].AsString()
					             };
				}
			}
		}

#if STATISTICS_ACTIVITY_LAYOUT // another version's readers: their rows do not fit SourceActivity and SourceDbGroupStatisticsGroup (see README)
		public IEnumerable<SourceDbGroupStatisticsGroup> EnumerateGroupStatsGroup(CancellationToken cancellationToken)
		{
			using (Profiler.Task(QueryNames.SelectMigrationGroupStatsGroup))
			using (var connection = this.OpenConnection(cancellationToken))
			{
				cancellationToken.ThrowIfCancellationRequested();
				foreach (var values in connection.EnumerateValues(QueryNames.SelectMigrationGroupStatsGroup))
				{
					cancellationToken.ThrowIfCancellationRequested();
					yield return new SourceDbGroupStatisticsGroup
						             {
							             GroupStatisticsGroupId =
								             values[0].AsInt32(),
							             GroupStatisticsId =
								             values[1].AsInt32(),
							             GroupStatisticsGroupTypeId =
								             values[2].AsInt32(),
							             Operator =
								             values[3].AsString()
					             };
				}
			}
		}
#endif

		public IEnumerable<SourceDbTopStatistics> EnumerateTopStatistics(CancellationToken cancellationToken)
		{
			using (Profiler.Task(QueryNames.SelectMigrationTopStatistics))
			using (var connection = this.OpenConnection(cancellationToken))
			{
				cancellationToken.ThrowIfCancellationRequested();
				foreach (var values in connection.EnumerateValues(QueryNames.SelectMigrationTopStatistics))
				{
					cancellationToken.ThrowIfCancellationRequested();
					// FolderId is the only nullable column here, so rows without a folder map to
					// null.
					yield return new SourceDbTopStatistics
						             {
							             TopStatisticsId =
								             values[0].AsInt32(),
							             TopCount =
								             values[1].AsInt32(),
							             TopType =
								             values[2].AsString(),
							             FolderId =
								             values[3].AsNullableInt32(),
					             };
				}
			}
		}
    }
}
