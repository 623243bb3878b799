/*
 * Buffers migrated changes and writes them in batches into a SQL change log during a migration
 * run. CollectChange queues each change and, for non-Activity types, records an entity key item.
 * CopyChangesAsync passes the queue, the last content id and the store's content size and key to
 * the service's WriteChangesAsync inside the shared transaction. MigrationRunContext carries the
 * timeline, transaction, cancellation token and service that both steps read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Encryption;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
	public partial class MigrateStartupService : IStartupService
	{
		private sealed class ChangeCollector
		{
			public ConcurrentQueue<Change> PendingChanges;
			public List<EntityKeyItem> EntityKeys;
			public int LastContentId;
			public SqlChangeLog ChangeLogStore;
			public int TotalChanges;
			public Action<long> ReportProgress;
			public MigrationRunContext RunContext;
			public Func<Task> FlushAsync;

			internal void CollectChange(Change change)
			{
				PendingChanges.Enqueue(change);
				// The entity key item is built from the run's timeline schema, so RunContext and
				// its Timeline must be set before the first change is collected.
				if (change.EntityType != EntityTypes.Activity)
				{
					EntityKeys.Add(CreateEntityKeyItem(change, RunContext.Timeline.Schema));
				}
			}

			internal async Task CopyChangesAsync()
			{
				using (Profiler.Task(StringResources.ReadString(7157), null))
				{
					Tuple<int, int> result = await RunContext.Service.WriteChangesAsync(
						RunContext.Transaction,
						PendingChanges,
						LastContentId,
						ChangeLogStore.ContentSize,
						ChangeLogStore.ChangeLog.ChangeLogKey,
						false,
						RunContext.CancelToken).ConfigureAwait(false);
					// The writer returns the last content id it assigned, so the next batch
					// continues numbering from there instead of restarting.
					LastContentId = result.Item1;
					// TotalChanges adds up the count returned in Item2 across batches, so progress
					// shows a running total: batches of 500 and then 300 report 500 and then 800.
					TotalChanges = TotalChanges + result.Item2;
					ReportProgress(TotalChanges);
				}
			}
		}

		private sealed class MigrationRunContext
		{
			public Timeline Timeline;
			public IDatabaseTransaction Transaction;
			public CancellationToken CancelToken;
			public MigrateStartupService Service;
		}
	}
}
