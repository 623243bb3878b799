/*
 * Buffers tracker events in a concurrent queue and, on each flush, drains them in batches of up to
 * 1000. Each batch becomes commands, the commands become per-timeline changes, and those changes
 * are written through the timeline service. Start must run before any events are queued, and
 * StopAsync stops the tracker and then flushes whatever is left. A batch whose commit throws is
 * kept and finished first on the next flush. Progress recorded on the batch lets that retry skip
 * timelines already written. Every committed timeline is published as a list of deleted and
 * created or modified activities. When the size setting is positive, each step is also traced to a
 * local log file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.SystemInformation;
using CyveTor.Client.Tracker.EventTracking;
using CyveTor.Client.Tracker.EventTracking.TrackerEvents;
using CyveTor.Client.Tracker.LocalStoreWriting;
using CyveTor.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging;
using CyveTor.Client.Tracker.TimelineCommandGenerators;
using CyveTor.Client.Tracker.TimelineCommandGenerators.Commands;
using Newtonsoft.Json;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using ActivityTimeInterval = Shared.Storage.Timelines.ChangeLogs.ActivityTimeInterval;

namespace CyveTor.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreTimelineWriter : ILocalStoreWriter
    {
        private readonly IEventTracker _eventTracker;
        private readonly ITimelineService _timelineService;
        private readonly AggregateTimelineCommandGenerator _commandGenerator;
        private readonly LocalStoreChangeGenerator _changeGenerator;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly IDeviceInfoReader _deviceInfoReader;

        /// <summary>
        /// Filled from the tracker subscription and drained only by FlushAsync under the flush
        /// lock, so events can keep arriving while a flush runs.
        /// </summary>
        private readonly ConcurrentQueue<TrackerEvent> _unprocessedEvents = new ConcurrentQueue<TrackerEvent>();
        /// <summary>
        /// Emits each event as soon as it is queued, before it is committed, and only when Start
        /// was given enableStore true.
        /// </summary>
        private readonly Subject<TrackerEvent> _receivedEventSubject = new Subject<TrackerEvent>();
        /// <summary>
        /// Emits once for each timeline key committed from a batch.
        /// </summary>
        private readonly Subject<LocalStoreCommit> _commitSubject = new Subject<LocalStoreCommit>();

        /// <summary>
        /// Stays null when the configured maxLogSize is zero or negative, which is why every use
        /// goes through a null check.
        /// </summary>
        private LocalStoreLog _localStoreLog;
        /// <summary>
        /// Doubles as the running flag: non-null between Start and StopAsync, so a second Start
        /// returns early and StopAsync on a stopped writer does nothing.
        /// </summary>
        private IDisposable _eventTrackerSubscription;
        private readonly AsyncLock _flushLock = new AsyncLock();
        /// <summary>
        /// Holds a batch whose commit threw, so the next flush completes it before taking newer
        /// events and event order is kept.
        /// </summary>
        private LocalStoreBatch _uncommitedBatch;

        public LocalStoreTimelineWriter(
            IEventTracker eventTracker,
            ITimelineService timelineService,
            AggregateTimelineCommandGenerator commandGenerator,
            LocalStoreChangeGenerator changeGenerator,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            IDeviceInfoReader deviceInfoReader)
        {
            _eventTracker = eventTracker;
            _timelineService = timelineService;
            _commandGenerator = commandGenerator;
            _changeGenerator = changeGenerator;
            _appSettingsSnapshot = appSettingsSnapshot;
            _deviceInfoReader = deviceInfoReader;
        }

        public void Start(bool enableStore)
        {
            if (_eventTrackerSubscription != null)
            {
                return;
            }

            // The log is created only for a positive size, so a missing or zero setting turns
            // local logging off.
            var maxLogSize = _appSettingsSnapshot.Get<int>("tracking.localStore.maxLogSize");
            if (maxLogSize > 0)
            {
                _localStoreLog = new LocalStoreLog(
                    Path.Combine(_appSettingsSnapshot.LogsDir(), "CyveTorLocalStore.log"),
                    _appSettingsSnapshot.TempDir(),
                    maxLogSize,
                    1);
                // The start entry is not awaited, so writing it can overlap with the rest of
                // Start.
                _localStoreLog.AddStartAsync();
            }

            // Clears command and change generator state left from an earlier run before any new
            // events reach them.
            _commandGenerator.ResetState();
            _changeGenerator.InvalidateCache();

            // With the store disabled the tracker still runs, but events are dropped: nothing is
            // queued or re-emitted.
            _eventTrackerSubscription = enableStore
                ? _eventTracker.Observe().Subscribe(EnqueueEvent)
                : _eventTracker.Observe().Subscribe();
            _eventTracker.Start();
        }

        public IObservable<TrackerEvent> ObserveReceivedEvents()
        {
            return _receivedEventSubject;
        }

        public IObservable<LocalStoreCommit> ObserveCommits()
        {
            return _commitSubject;
        }

        public async Task FlushAsync(CancellationToken cancellationToken)
        {
            // Drains the queue in batches of 1000 and stops when a batch comes back short. With
            // 2500 queued it commits 1000, 1000 and 500. With exactly 2000 it commits two batches,
            // and the third, empty pass returns. Events queued during the flush are picked up only
            // while the loop is still going.
            using (Profiler.Task($"{nameof(LocalStoreTimelineWriter)}.Flush"))
            {
                try
                {
                    _localStoreLog?.AddAsync(LogEntryType.Trace, new FlushStarted());

                    // Waits at most three seconds for another flush to release the lock, then
                    // checks cancellation again once inside.
                    using (await _flushLock.LockAsync(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        if (_uncommitedBatch != null)
                        {
                            // Finishes a batch left by a failed earlier flush before any new
                            // events are dequeued.
                            await CommitBatchAsync(_uncommitedBatch, cancellationToken).ConfigureAwait(false);
                        }

                        TrackerEvent[] eventBatch;
                        do
                        {
                            // Cleared here because the leftover batch above has just committed. If
                            // the commit below throws, the assignment at the end of the loop is
                            // skipped and the batch stays for the next flush.
                            _uncommitedBatch = null;
                            cancellationToken.ThrowIfCancellationRequested();

                            eventBatch = RemoveEventsFromUnprocessedQueue(1000).ToArray();
                            if (eventBatch.Length == 0)
                            {
                                ApplicationLog.WriteInfo($"{nameof(LocalStoreTimelineWriter)}: no events to process.");
                                // Returning inside the try still runs the finally block, so
                                // FlushEnded is logged even when there was nothing to do.
                                return;
                            }

                            _uncommitedBatch = new LocalStoreBatch(eventBatch);

                            _localStoreLog?.AddAsync(LogEntryType.Trace, new EventBatchCreated(_uncommitedBatch.Events));
                            await CommitBatchAsync(_uncommitedBatch, cancellationToken).ConfigureAwait(false);
                            _uncommitedBatch = null;
                        } while (eventBatch.Length >= 1000);
                    }
                }
                catch (Exception ex)
                {
                    // Logs and rethrows, so the caller sees the failure while the unfinished batch
                    // stays in _uncommitedBatch.
                    _localStoreLog?.AddAsync(LogEntryType.Error, ExceptionInfo.Create(ex));
                    throw;
                }
                finally
                {
                    _localStoreLog?.AddAsync(LogEntryType.Trace, new FlushEnded());
                }
            }
        }

        private void EnqueueEvent(TrackerEvent @event)
        {
            _unprocessedEvents.Enqueue(@event);
            _receivedEventSubject.OnNext(@event);
        }

        /// <summary>
        /// Commands are built once and stored on the batch, so a retry of the same batch does not
        /// run its events through the command generator a second time.
        /// </summary>
        private async Task CommitBatchAsync(LocalStoreBatch batch, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(LocalStoreTimelineWriter)}.CommitBatch"))
            {
                if (batch.Events.Length == 0)
                {
                    return;
                }

                if (batch.CommandsByCommandType == null)
                {
                    batch.CommandsByCommandType = _commandGenerator.ProcessEvents(batch.Events);
                    _localStoreLog?.Having(log => batch.CommandsByCommandType.OrderBy(kv => kv.Key).Each(kv =>
                    {
                        log.AddAsync(LogEntryType.Trace, new CommandBatchCreated(kv.Key, kv.Value));
                    }));
                }

                // Holds the change generator's timeline lock for the whole commit, from rebasing
                // through publishing.
                using (var timelineLock = await _changeGenerator.LockAndGetTimelinesForUpdateAsync(cancellationToken).ConfigureAwait(false))
                {
                    var timelineByTimelineKey = timelineLock.Timelines.ToDictionary(t => t.TimelineKey);

                    // Iterates over a copy because entries in the dictionary are replaced with
                    // rebased timelines inside the loop.
                    foreach (var timeline in timelineByTimelineKey.Values.ToArray())
                    {
                        if (await _timelineService.IsPrivateChangeLogRebaseRecommendedAsync(timeline, cancellationToken).ConfigureAwait(false))
                        {
                            timelineByTimelineKey[timeline.TimelineKey] = await _timelineService.RebasePrivateChangeLogAsync(timeline, cancellationToken).ConfigureAwait(false);
                        }
                    }

                    var changesByTimelineKey = new Dictionary<string, LocalStoreChangeGeneratorTimelineState>();

                    // Each command type yields change states for the timelines it touches. They
                    // are merged into one map keyed by timeline key.
                    foreach (var kv in batch.CommandsByCommandType)
                    {
                        var results = await _changeGenerator.CreateChangesByTimelineKeyAsync(timelineByTimelineKey.Values.ToArray(), kv.Key, kv.Value, cancellationToken).ConfigureAwait(false);
                        changesByTimelineKey.AddRange(results.Select(c => new KeyValuePair<string, LocalStoreChangeGeneratorTimelineState>(c.TimelineKey, c)));
                    }

                    // Refuses to write anything if a timeline's pending creates do not strictly
                    // increase past its current entity id. The exception message carries the
                    // events, commands and timelines as JSON.
                    if (timelineByTimelineKey.Values.Any(t => !IsChangeGeneratorStateValid(t, changesByTimelineKey.GetValueOrDefault(t.TimelineKey))))
                    {
                        throw new InvalidOperationException($"Local store change generator timeline state is invalid.\n{SerializeState(timelineByTimelineKey.Values.ToArray(), batch, changesByTimelineKey)}");
                    }

                    // Skips timelines this batch already committed on an earlier attempt, so a
                    // retried batch resumes where it failed.
                    var timelineKeysToCommit = changesByTimelineKey.Keys.Where(key => !batch.CommitedTimelineKeys.Contains(key)).ToArray();
                    foreach (var timelineKey in timelineKeysToCommit)
                    {
                        // If an earlier attempt failed after the service saved a timeline's
                        // changes but before the key was recorded, the in-flight state's last
                        // change id is looked up. When it is found, the changes are not written
                        // twice.
                        var isCommitAlreadySaved = batch.CommitingChangeGeneratorTimelineState is object &&
                                                   batch.CommitingChangeGeneratorTimelineState.TimelineKey == timelineKey &&
                                                   await IsChangeCommitedAsync(timelineKey, batch.CommitingChangeGeneratorTimelineState.LastChangeIdAfterUpdate, cancellationToken).ConfigureAwait(false);
                        var timeline = timelineByTimelineKey[timelineKey];
                        if (!isCommitAlreadySaved)
                        {
                            // Recorded before the write, so a failure leaves it on the batch for
                            // the saved-check above on the next attempt.
                            batch.CommitingChangeGeneratorTimelineState = changesByTimelineKey[timelineKey];
                            timeline = await CommitChangesAsync(timeline, batch.CommitingChangeGeneratorTimelineState.Changes, cancellationToken).ConfigureAwait(false);
                        }

                        _localStoreLog?.AddAsync(LogEntryType.Trace, new ChangeBatchCommited(batch.CommitingChangeGeneratorTimelineState));

                        // Order matters here. The generator state is committed first, then the key
                        // is marked done, then the commit is published, and the in-flight state is
                        // cleared only after all three.
                        _changeGenerator.CommitTimelineState(timeline, batch.CommitingChangeGeneratorTimelineState);

                        batch.CommitedTimelineKeys.Add(timelineKey);

                        _commitSubject.OnNext(CreateLocalStoreCommit(timeline, batch.CommitingChangeGeneratorTimelineState));
                        batch.CommitingChangeGeneratorTimelineState = null;
                    }
                }
            }
        }

        /// <summary>
        /// Stops the tracker and its subscription before flushing, so no new events are queued
        /// while the remaining ones drain.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            if (_eventTrackerSubscription == null)
            {
                return Task.FromResult(true);
            }

            _eventTracker.Stop();
            _eventTrackerSubscription.Dispose();
            _eventTrackerSubscription = null;

            var task = FlushAsync(cancellationToken);
            if (_localStoreLog != null)
            {
                // When a log exists, the returned task is this continuation. It calls AddStopAsync
                // once the flush task has finished, whether the flush succeeded or failed.
                task = task.ContinueWith(_ => _localStoreLog.AddStopAsync(), cancellationToken);
            }

            return task;
        }

        /// <summary>
        /// Blocks for up to three seconds on StopAsync. A timeout, or an exception surfacing
        /// through Wait, is written to the application log instead of being thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (!StopAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(3)))
                {
                    ApplicationLog.WriteError($"Writer did not stop in time.");
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Builds the published commit from a timeline's change list. Each activity delete becomes
        /// a deleted key. Activity changes are also grouped by entity, and only the last change for
        /// each entity is kept; entities whose last change is a delete are dropped from the
        /// modified list. For example, if entity 7 is created and then deleted, it appears only as
        /// deleted. If entity 8 is created and then updated, one activity is built from the
        /// update's new values.
        /// </summary>
        private LocalStoreCommit CreateLocalStoreCommit(Timeline timeline, LocalStoreChangeGeneratorTimelineState timelineState)
        {
            var timelineType = timeline.Schema.Type.Name;

            var deletedActivityKeys = timelineState.Changes
                .Where(c => c.EntityType == EntityTypes.Activity && c.ChangeType == ChangeType.Delete)
                .Select(c => new LocalStoreActivityKey(timelineType, c.EntityId));

            var createdAndModifiedActivities = timelineState.Changes
                .Where(c => c.EntityType == EntityTypes.Activity)
                .GroupBy(c => c.EntityId).Select(g => g.Last())
                .Where(c => c.ChangeType != ChangeType.Delete)
                .Select(c => new
                {
                    ActivityId = c.EntityId,
                    TimeInterval = ActivityTimeInterval.Get(c.NewValues),
                    GroupKey = timelineState.EntityKeyByEntityId[c.NewValues.GetValue<int>("groupId")],
                    DisplayName = c.NewValues.GetValueOrDefault<string>("name")
                }).Select(x => new LocalStoreActivity(x.ActivityId, timelineType, x.GroupKey, x.DisplayName, x.TimeInterval.Start, x.TimeInterval.End));

            return new LocalStoreCommit(deletedActivityKeys.ToArray(), createdAndModifiedActivities.ToArray());
        }

        /// <summary>
        /// Asks the service for a single change id; any change returned means it was already saved.
        /// </summary>
        private async Task<bool> IsChangeCommitedAsync(string timelineKey, CyveTor.Storage.RandomSequence changeId, CancellationToken cancellationToken)
        {
            var res = await _timelineService.GetChangesAsync(timelineKey, new[] { changeId }, cancellationToken).ConfigureAwait(false);
            return res.Changes.Any();
        }

        private async Task<Timeline> CommitChangesAsync(Timeline timeline, IEnumerable<Change> changes, CancellationToken cancellationToken)
        {
            // The environment is built once, before the write, so the retry in
            // ExecuteTimelineServiceAsync reuses it.
            var environment = SystemEnvironment.CreateCurrent(SystemInfo.Current, _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).Result);
            await ExecuteTimelineServiceAsync(async ct =>
            {
                // Assigns the captured variable, so the timeline returned to the caller is the one
                // the service gave back after adding the changes.
                timeline = await _timelineService
                .AddChangesAsync(timeline, changes, null, environment, true, ct).ConfigureAwait(false);
            }, cancellationToken);
            return timeline;
        }

        /// <summary>
        /// A lazy iterator that dequeues only as it is enumerated. Because the count is tested
        /// before TryDequeue, it never removes an event it would not yield.
        /// </summary>
        private IEnumerable<TrackerEvent> RemoveEventsFromUnprocessedQueue(int count)
        {
            var removedCount = 0;
            while (removedCount < count && _unprocessedEvents.TryDequeue(out var @event))
            {
                removedCount++;
                yield return @event;
            }
        }

        private Task ExecuteTimelineServiceAsync(Func<CancellationToken, Task> asyncAction, CancellationToken cancellationToken)
        {
            return DoExecuteTimelineService(asyncAction, cancellationToken);
        }

        /// <summary>
        /// Retries the action once on DBConcurrencyException. A second failure, or any other
        /// exception, propagates to the caller.
        /// </summary>
        private async Task DoExecuteTimelineService(Func<CancellationToken, Task> asyncAction, CancellationToken cancellationToken)
        {
            try
            {
                await asyncAction.Invoke(cancellationToken).ConfigureAwait(false);
            }
            catch (DBConcurrencyException ex)
            {
                //occurs if two instances of CyveTor use the same DB and
                //refresh the conflicting timeline concurrently
                ApplicationLog.WriteError(ex);
                await asyncAction.Invoke(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A missing state is valid. Otherwise each Create must have an id greater than the
        /// timeline's EntityId and every earlier create, and other change types are not checked.
        /// With EntityId 10, creates 11 then 12 pass, while 11 then 11, or 9, fail.
        /// </summary>
        private bool IsChangeGeneratorStateValid(Timeline timeline, LocalStoreChangeGeneratorTimelineState changeGeneratorState)
        {
            if (changeGeneratorState == null)
            {
                return true;
            }

            var prevEntityId = timeline.EntityId;
            foreach (var change in changeGeneratorState.Changes)
            {
                if (change.ChangeType == ChangeType.Create)
                {
                    if (change.EntityId <= prevEntityId)
                    {
                        return false;
                    }

                    prevEntityId = change.EntityId;
                }
            }

            return true;
        }

        /// <summary>
        /// Packs the batch's events and commands, plus each timeline's key, type, entity id, last
        /// change id and pending changes, into one JSON string for the invalid-state exception.
        /// </summary>
        private string SerializeState(Timeline[] timelines, LocalStoreBatch batch, Dictionary<string, LocalStoreChangeGeneratorTimelineState> changeGeneratorTimelineStatesByTimelineKey)
        {
            var res = new
            {
                Events = batch.Events.Select(e => new
                {
                    Type = e.GetType().Name,
                    EventData = e
                }).ToArray(),
                Commands = batch.CommandsByCommandType.Select(kv => new
                {
                    CommandType = kv.Key,
                    Commands = kv.Value.Select(c => new
                    {
                        Type = c.GetType().Name,
                        CommandData = c
                    }).ToArray()
                }).ToArray(),
                Timelines = timelines.Select(t =>new
                {
                    t.TimelineKey,
                    TimelineType = t.Schema.Type.Name,
                    t.EntityId,

                    LastChangeUUID = t.GetLastChangeId()?.Format(),

                    ChangesToCommit = changeGeneratorTimelineStatesByTimelineKey.GetValueOrDefault(t.TimelineKey)?.Changes
                }).ToArray()
            };

            return JsonConvert.SerializeObject(res, JsonSettings.Default);
        }
    }
}
