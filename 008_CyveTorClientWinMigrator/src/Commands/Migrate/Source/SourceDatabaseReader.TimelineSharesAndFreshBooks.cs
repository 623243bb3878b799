/*
 * Reads two kinds of rows from the source SQL Server Compact database and yields them lazily:
 * timeline share rows mapped column by column, and FreshBooks per-project daily time-entry
 * documents deserialized from JSON text. Each method opens its own connection and profiler task.
 * Both stay alive until the caller finishes or disposes the enumeration.
 */
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;

using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Threading;
using System.Threading.Tasks;

using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Json;

using Newtonsoft.Json;

using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Server;


namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
	public partial class SourceDatabaseReader
	{
		#region Server

		/// <summary>
		/// This is a deferred iterator, so nothing runs, not even opening the connection, until the
		/// first MoveNext; rows arrive in TimelineShareId order.
		/// </summary>
		public IEnumerable<SourceTimelineShare> ReadSourceTimelineShares(CancellationToken cancellationToken)
		{
			using (Profiler.Task(taskName: "CyveTorClientMigrator.SourceDatabaseReader.ReadSourceTimelineShares"))
			using (var connection = OpenConnection(cancellationToken))
			{
				// Cancellation is checked once before the query starts, not between rows.
				cancellationToken.ThrowIfCancellationRequested();
				foreach (var values in connection.EnumerateValues(@"SELECT TimelineShareId, TimelineId, ServerId, ServerTimelineId, UpdateStateKey FROM TimelineShare ORDER BY TimelineShareId"))
				{
					yield return new SourceTimelineShare()
					{
						TimelineShareId = values[0].AsInt32(),
						TimelineId = values[1].AsInt32(),
						ServerId = values[2].AsInt32(),
						ServerTimelineId = values[3].AsString(),
						UpdateStateKey = values[4].AsString(),
					};
				}
			}
		}

		#endregion

		#region FreshBooks Project

		public IEnumerable<SourceFreshBooksDailyTimeEntryPerProjectDocument> ReadSourceFreshBooksDailyTimeEntryPerProjectDocuments(
			CancellationToken cancellationToken
		)
		{
			// Only IndexDocument rows whose ProviderKey marks FreshBooks per-project daily time
			// entries are read, sorted by both index columns.
			const string query
				=
				@"
					SELECT TextData, Index1, Index2
					FROM IndexDocument
					WHERE ProviderKey = 'FreshBooksDailyTimeEntryPerProject'
					ORDER BY Index1, Index2
				";

			using (Profiler.Task(taskName: "CyveTorClientMigrator.SourceDatabaseReader.ReadSourceFreshBooksDailyTimeEntryPerProjectDocuments"))
			using (var connection = OpenConnection(cancellationToken))
			{
				cancellationToken.ThrowIfCancellationRequested();

				foreach (var values in connection.EnumerateValues(query))
				{
					var textData = values[0].AsString();

					var document = JsonConvert.DeserializeObject<SourceFreshBooksDailyTimeEntryPerProjectDocument>(textData, JsonSettings.Default);

					// The index columns are assigned after deserialization, so the column values
					// replace any Index1 or Index2 the JSON text may carry.
					document.Index1 = values[1].AsString();
					document.Index2 = values[2].AsString();

					yield return document;
				}
			}
		}

		#endregion
	}
}
