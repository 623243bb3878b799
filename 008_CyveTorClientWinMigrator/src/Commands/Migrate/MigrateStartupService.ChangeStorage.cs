/*
 * Splits queued changes into chunks, builds each chunk's content in parallel, and then writes one
 * content row and one change row per chunk inside the caller's transaction. Rows are written in
 * queue order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.StartupServices;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Core;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.DataMapping;
using CyveTor.Client.Win.Migrator.Infrastructure;
using CyveTor.Client.Win.Migrator.Infrastructure.ConsoleWriting;
using Newtonsoft.Json;
using Shared.Storage.Databases;
using Shared.Storage.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Helpers;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
	using System;

	public partial class MigrateStartupService : IStartupService
	{
		#region Private methods
		/// <summary>
		/// Turns the queued changes into content rows and change rows inside the given transaction.
		/// Returns the last content number used and how many changes were written.
		/// </summary>
		private async Task<Tuple<int, int>> StoreChanges(ConcurrentQueue<Change> changes, 
			int contentFrom,
			int changeFrom, 
			bool writeSame, 
			int minBlobChunkSize, 
			string changeLogKey, 
			Action<long> dataProgressReport, 
			IDatabaseTransaction transaction,
			CancellationToken cancellationToken = default(CancellationToken))
		{
			var changeCount = 0;
			// Content numbers are pre-incremented, so the first row gets contentFrom + 1. The
			// returned value is the last number used, or contentFrom if no chunk was written.
			var contentCount = contentFrom;

			var contentList = new List<Change[]>();
			// With minBlobChunkSize 3 and 7 queued changes, writeSame true gives chunks of 3, 3
			// and 1. With writeSame false it gives 3 and 3, and the last change stays queued for a
			// later call.
			while (changes.Count >= ((writeSame) ? 1 : minBlobChunkSize))
				contentList.Add(changes.DequeueRange((changes.Count >= minBlobChunkSize) ? minBlobChunkSize : 1).ToArray());

			// Content is built in parallel, which scrambles order, so OrderBy on the original
			// index restores queue order before rows and numbers are assigned.
			foreach (var processing in contentList.Select((c, i) => new { Index = i, Data = c }).
																			 AsParallel().
																			 Select(i => new
																			 {
																				 Index = i.Index,
																				 Changes = i.Data,
																				 Content = ObjectGraph.Resolve<TargetTimelineContentBuilder>().Build(i.Data)
																			 }).
																			 OrderBy(i => i.Index).
																			 ToArray())

			{
				await targetCoreDatabase.CreateContentRowAsync(
					transaction,
					changeLogKey,
					++contentCount,
					processing.Content,
					cancellationToken).ConfigureAwait(false);

				// Each change row records the sequence of the chunk's last change against the
				// content number just written.
				await targetCoreDatabase.CreateChangeRowAsync(transaction, changeLogKey, processing.Changes.Last().ChangeId.Sequence, contentCount, cancellationToken)
					.ConfigureAwait(false);

				changeCount += processing.Changes.Length;
			}

			return Tuple.Create(contentCount, changeCount);
		}
		#endregion
	}
}
