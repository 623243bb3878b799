/*
 * Streams four kinds of JSON documents (statistic groups, timesheets, tag sources and tag
 * shortcuts) out of a SQL Server Compact database as deserialized objects. Every method is an
 * iterator with the same shape: it opens its own connection, checks cancellation once, runs a
 * single-table query and deserializes each row's first column with the shared JSON settings.
 * Because execution is deferred, the connection and profiling scope open only when enumeration
 * begins. They stay open until the caller finishes iterating or disposes the enumerator.
 */
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Statistics;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagShortcuts;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Timesheets;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Profiling;
using Newtonsoft.Json;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
	public partial class SourceDatabaseReader
	{
		public IEnumerable<SourceDbStatisticsGroup> GetStatisticGroups(CancellationToken cancellationToken)
		{
			// Calling the method runs none of this; the profiling scope and connection are created
			// on the first MoveNext and released when enumeration ends or the enumerator is
			// disposed.
			using (Profiler.Task("Enumerating statistic groups"))
			using (var connection = OpenConnection(cancellationToken))
			{
				// The token is checked here, after the connection opens, and not again per row, so
				// a cancel during streaming is not seen by this method.
				cancellationToken.ThrowIfCancellationRequested();
				const string enumerateQuery = "select StatisticGroup from StatisticGroupDocuments";

				foreach (var documentValues in connection.EnumerateValues(enumerateQuery))
				{
					var sourceStatisticGroup = JsonConvert.DeserializeObject<SourceDbStatisticsGroup>(documentValues[0].AsString(), JsonSettings.Default);
					yield return sourceStatisticGroup;
				}
			}
		}

		public IEnumerable<SourceTimeSheet> GetTimesheets(CancellationToken cancellationToken)
		{
			using (Profiler.Task("Enumerating timesheets"))
			using (var connection = OpenConnection(cancellationToken))
			{
				cancellationToken.ThrowIfCancellationRequested();
				const string enumerateQuery = "select TimeSheetInstance from TimeSheetDocuments";

				foreach (var documentValues in connection.EnumerateValues(enumerateQuery))
				{
					var sourceTimesheet = JsonConvert.DeserializeObject<SourceTimeSheet>(documentValues[0].AsString(), JsonSettings.Default);
					yield return sourceTimesheet;
				}
			}
		}

		public IEnumerable<SourceTagSourceInstanceDocument> GetTagSources(CancellationToken cancellationToken)
		{
			using (Profiler.Task("Enumerating tag sources"))
			using (var connection = OpenConnection(cancellationToken))
			{
				cancellationToken.ThrowIfCancellationRequested();
				var enumerateQuery = "select TagSourceInstance, DocumentId from TagSourceDocuments";

				foreach (var documentValues in connection.EnumerateValues(enumerateQuery))
				{
					var sourceTagSource = JsonConvert.DeserializeObject<SourceTagSourceInstanceDocument>(documentValues[0].AsString(), JsonSettings.Default);
					// The id is read from the table column after deserialization, so it replaces
					// any value the JSON carried.
					sourceTagSource.DocumentId = documentValues[1].AsInt32();
					yield return sourceTagSource;
				}
			}
		}

		public IEnumerable<SourceTagShortcut> GetTagShortcuts(CancellationToken cancellationToken)
		{
			using (Profiler.Task("Enumerating tag shortcuts"))
			using (var connection = OpenConnection(cancellationToken))
			{
				cancellationToken.ThrowIfCancellationRequested();
				const string enumerateQuery = "select TagShortcutInstance from TagShortcutDocuments";

				foreach (var documentValues in connection.EnumerateValues(enumerateQuery))
				{
					var sourceTagShortcut = JsonConvert.DeserializeObject<SourceTagShortcut>(documentValues[0].AsString(), JsonSettings.Default);
					yield return sourceTagShortcut;
				}
			}
		}
	}
}
