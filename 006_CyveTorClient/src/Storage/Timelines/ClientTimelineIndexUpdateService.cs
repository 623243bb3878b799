/*
 * Keeps real-time change log indexes current in the background. Start launches a loop that reads
 * all stored indexes on each pass and groups them by change log key. For every cached timeline it
 * checks the public, private (when present) and undo change logs, scheduling rebuilds for stale
 * real-time indexes and for stored indexes no longer valid for that log type. Between passes it
 * waits for a cache update or one minute, and StopAsync cancels the loop and waits for it to end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Shared.Storage.Reporting;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;

namespace CyveTor.Client.Storage.Timelines
{
	public class ClientTimelineIndexUpdateService
	{
		/// <summary>
		/// A shared empty array lets change logs with no stored entries still have their real-time
		/// indexes checked.
		/// </summary>
		private static readonly ChangeLogIndex[] NoChangeLogIndexes = new ChangeLogIndex[0];

		private readonly ITimelineCache _timelineCache;

		private readonly IChangeLogIndexDatabase _changeLogIndexDatabase;

		private readonly IObservable<TimelineCacheUpdated> _timelineCacheUpdatedObservable;

		private readonly ITimelineIndexService _timelineIndexService;

		private readonly ChangeLogIndexUpdateScheduler _changeLogIndexUpdateScheduler;

		/// <summary>
		/// This token source is created once per service, so a Start after StopAsync hands the new
		/// loop an already cancelled token, and that loop ends on its first pass.
		/// </summary>
		private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

		private Task _updaterTask;

		public ClientTimelineIndexUpdateService(ITimelineCache timelineCache, IChangeLogIndexDatabase changeLogIndexDatabase, IObservable<TimelineCacheUpdated> timelineCacheUpdatedObservable, ITimelineIndexService timelineIndexService, ChangeLogIndexUpdateScheduler changeLogIndexUpdateScheduler)
		{
			_timelineCache = timelineCache;
			_changeLogIndexDatabase = changeLogIndexDatabase;
			_timelineCacheUpdatedObservable = timelineCacheUpdatedObservable;
			_timelineIndexService = timelineIndexService;
			_changeLogIndexUpdateScheduler = changeLogIndexUpdateScheduler;
		}

		public void Start()
		{
			// The loop is not awaited here; StopAsync observes it through this stored task.
			_updaterTask = StartUpdatingRealTimeIndexesAsync(_cancellationTokenSource.Token);
		}

		public async Task StopAsync(CancellationToken cancellationToken)
		{
			// The token is checked both before and after waiting, so a token that is already
			// cancelled or expires during the wait surfaces as OperationCanceledException.
			cancellationToken.ThrowIfCancellationRequested();

			// Calling StopAsync before Start does nothing.
			if (_updaterTask == null)
			{
				return;
			}

			_cancellationTokenSource.Cancel();

			// Delay(-1) never finishes on its own, so this waits for the loop unless the caller's
			// token fires first; WhenAny does not rethrow the loop's exception.
			await Task.WhenAny(_updaterTask, Task.Delay(-1, cancellationToken));

			cancellationToken.ThrowIfCancellationRequested();
		}

		private async Task StartUpdatingRealTimeIndexesAsync(CancellationToken cancellationToken)
		{
			// One waiter is reused across all passes and reset after each wait.
			var timelineCacheUpdatedWaiter = new TimelineCacheUpdateWaiter(_timelineCacheUpdatedObservable);

			while (true)
			{
				try
				{
					using (Profiler.Task("ClientTimelineIndexUpdateService.UpdateRealTimeIndexes"))
					{
						cancellationToken.ThrowIfCancellationRequested();

						var timelines = _timelineCache.Timelines;

						// Grouping gives each change log its own array, and GetValueOrDefault
						// yields null for logs with no stored indexes.
						var indexesByChangeLogKey = (await _changeLogIndexDatabase.GetChangeLogIndexesAsync(cancellationToken).ConfigureAwait(false))
							.GroupBy(cli => cli.ChangeLogKey)
							.ToDictionary(g => g.Key, g => g.ToArray());

						foreach (var timeline in timelines)
						{
							var pcIndexes = indexesByChangeLogKey.GetValueOrDefault(timeline.PublicChangeLogKey);
							ScheduleChangeLogIndexUpdates(timeline.PublicChangeLog, ChangeLogType.Public, timeline, pcIndexes ?? NoChangeLogIndexes);

							if (timeline.PrivateChangeLog != null)
							{
								var prIndexes = indexesByChangeLogKey.GetValueOrDefault(timeline.PrivateChangeLogKey);
								ScheduleChangeLogIndexUpdates(timeline.PrivateChangeLog, ChangeLogType.Private, timeline, prIndexes ?? NoChangeLogIndexes);
							}

							foreach (var undoChangeLog in timeline.UndoChangeLogs)
							{
								var undoIndexes = indexesByChangeLogKey.GetValueOrDefault(undoChangeLog.ChangeLogKey);
								ScheduleChangeLogIndexUpdates(undoChangeLog, ChangeLogType.Undo, timeline, undoIndexes ?? NoChangeLogIndexes);
							}
						}

						using (Profiler.Task("Wait"))
						{
							// A cancelled delay does not throw through WhenAny; the next pass's
							// ThrowIfCancellationRequested is what ends the loop.
							await Task.WhenAny(timelineCacheUpdatedWaiter.Wait(), Task.Delay(TimeSpan.FromMinutes(1), cancellationToken));
						}

						timelineCacheUpdatedWaiter.Reset();
					}
				}
				catch (OperationCanceledException exception) when (exception.CancellationToken == cancellationToken)
				{
					// Only cancellation of this loop's own token ends the loop, and the task then
					// finishes as cancelled.
					throw;
				}
				catch (Exception exception)
				{
					// Any other failure, including cancellation from another token, is logged and
					// the next pass starts at once without waiting.
					ApplicationLog.WriteError(exception);
				}
			}
		}

		/// <summary>
		/// For each real-time index name of this log type, this looks up the stored entry (null
		/// when absent) and schedules a rebuild when the index service judges it behind the default
		/// max sequence. It then schedules every stored index whose name is not valid for this log
		/// type, using the stored name.
		/// </summary>
		private void ScheduleChangeLogIndexUpdates(ChangeLog changeLog, ChangeLogType changeLogType, Timeline timeline, ChangeLogIndex[] indexes)
		{
			foreach (var indexName in ClientChangeLogIndexes.GetAllRealTime(changeLogType))
			{
				var changeLogIndex = indexes.FirstOrDefault(cli => cli.IndexName == indexName);
				var maxSequence = ChangeLogIndexes.GetDefaultMaxSequence(indexName, changeLog.ChangeLogKey, timeline);
				if (_timelineIndexService.ShouldUpdateIndex(changeLogIndex, changeLog, maxSequence))
				{
					_changeLogIndexUpdateScheduler.Schedule(indexName, changeLog.ChangeLogKey, changeLogType, timeline.TimelineKey, timeline.Schema);
				}
			}

			var validIndexes = ChangeLogIndexes.GetAllValid(changeLogType);
			foreach (var index in indexes ?? Enumerable.Empty<ChangeLogIndex>())
			{
				if (validIndexes.Contains(index.IndexName) == false)
				{
					_changeLogIndexUpdateScheduler.Schedule(index.IndexName, changeLog.ChangeLogKey, changeLogType, timeline.TimelineKey, timeline.Schema);
				}
			}
		}
	}
}
