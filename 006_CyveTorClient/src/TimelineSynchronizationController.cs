/*
 * Periodically synchronizes every configured server timeline between a local and a remote database
 * and publishes start, completion and error events to observers. A one-shot timer triggers
 * SynchronizeAsync, which starts each timeline's sync without awaiting it and then re-arms the
 * timer. A shared async lock orders those scheduling passes, the key removals made when a sync
 * ends, timer re-arming and StopAsync. A key set stops the same timeline from being synchronized
 * twice at once. StopAsync cancels work and then waits until every in-flight sync has removed its
 * key.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Logging;
using CyveTor.Client.Storage.Synchronization;
using CyveTor.Client.Synchronization;

namespace CyveTor.Client
{
  public class TimelineSynchronizationController
  {
    private readonly AsyncHelpers.AsyncLock _lock = new AsyncHelpers.AsyncLock();
    private readonly GlobalAppSettings _appSettings;
    private readonly TimelineSynchronizationFactory _timelineSynchronizationFactory;
    private readonly TimelineSynchronizationService _timelineSynchronizationService;
    private readonly ITimelineSynchronizerMaxChangeIdFilterProvider _maxChangeIdFilterProvider;
    /// <summary>
    /// Holds the unique keys of timelines whose sync is still running. Only the keys matter.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _updatingTimelines = new ConcurrentDictionary<string, bool>();
    /// <summary>
    /// StopAsync cancels this, and it is never replaced. Every later lock wait and sync started by
    /// this instance therefore sees the cancelled token.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
    private readonly Subject<TimelineSynchronizationStatusChanged> _statusChangedSubject
      = new Subject<TimelineSynchronizationStatusChanged>();
    private readonly System.Timers.Timer _updateTimer;
    private bool _isRunning;

    public TimelineSynchronizationController(
      GlobalAppSettings appSettings,
      TimelineSynchronizationFactory timelineSynchronizationFactory,
      TimelineSynchronizationService timelineSynchronizationService,
      ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider = null)
    {
      _appSettings = appSettings;
      _timelineSynchronizationFactory = timelineSynchronizationFactory;
      _timelineSynchronizationService = timelineSynchronizationService;
      _maxChangeIdFilterProvider = maxChangeIdFilterProvider;
      // One-shot, so a new pass cannot start until SynchronizeAsync's finally block re-arms the
      // timer.
      _updateTimer = new System.Timers.Timer { AutoReset = false };
      // The returned task is discarded. Errors are handled inside SynchronizeAsync.
      _updateTimer.Elapsed += (_, __) => SynchronizeAsync();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
      // The first pass runs 5 seconds after start. Later intervals come from settings.
      _updateTimer.Interval = TimeSpan.FromSeconds(5).TotalMilliseconds;
      _updateTimer.Start();
      _isRunning = true;
      return Task.FromResult(true);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
      using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
      {
        _updateTimer.Stop();
        _isRunning = false;
        _cancellationTokenSource.Cancel();
      }

      // This polls every 100 ms until each sync's continuation has removed its key. Cancelling the
      // caller's token ends the wait with an exception.
      while (_updatingTimelines.Count > 0)
      {
        await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
      }
    }

    public IObservable<TimelineSynchronizationStatusChanged> Observe()
    {
      // Events are delivered on the default scheduler, so subscribers do not run on the timer or
      // sync threads.
      return _statusChangedSubject.ObserveOn(Scheduler.Default);
    }

    public async Task SynchronizeAsync()
    {
      try
      {
        try
        {
          using (await _lock.LockAsync(_cancellationTokenSource.Token).ConfigureAwait(false))
          {
            var appSettingsSnapshot = _appSettings.GetSnapshot();
            var server = appSettingsSnapshot.GetServer();

            if (server == null)
            {
              // With no server configured, nothing is synced, but the finally block still re-arms
              // the timer.
              return;
            }

            var timelines = appSettingsSnapshot.GetServerTimelines();

            foreach (var serverTimeline in timelines)
            {
              var serverTimelineUniqueKey = serverTimeline.GetUniqueKey();

              // If TryAdd fails, the timeline is still syncing from an earlier pass and is skipped
              // this time.
              if (_updatingTimelines.TryAdd(serverTimelineUniqueKey, true))
              {
                _statusChangedSubject.OnNext(
                  new TimelineSynchronizationStatusChanged(serverTimeline, TimelineStatusChangeType.Started, null));

                var localDatabaseConfig = _timelineSynchronizationFactory.CreateLocal(serverTimeline);
                var remoteDatabaseConfig = _timelineSynchronizationFactory.CreateRemote(server, serverTimeline);
                var stateHandler = _timelineSynchronizationFactory.CreateHandler(serverTimeline);

                // The sync is not awaited, so the lock is released as soon as all syncs are
                // started.
                _timelineSynchronizationService
                  .SynchronizeAsync(
                    remoteDatabaseConfig,
                    localDatabaseConfig,
                    stateHandler,
                    1000,
                    false,
                    _maxChangeIdFilterProvider,
                    _cancellationTokenSource.Token)
                  .ContinueWith(async t =>
                  {
                    try
                    {
                      // A cancelled task has a null Exception, so cancellation is reported as
                      // Completed.
                      if (t.Exception == null)
                      {
                        _statusChangedSubject.OnNext(
                          new TimelineSynchronizationStatusChanged(
                            serverTimeline, TimelineStatusChangeType.Completed, t.Exception));
                      }
                      else
                      {
                        ApplicationLog.WriteError(t.Exception);

                        _statusChangedSubject.OnNext(
                          new TimelineSynchronizationStatusChanged(
                            serverTimeline, TimelineStatusChangeType.ErrorOccured, t.Exception));
                      }

                      // CancellationToken.None lets the key be removed even after StopAsync has
                      // cancelled. StopAsync's wait loop depends on this.
                      using (await _lock.LockAsync(CancellationToken.None))
                      {
                        bool removed;
                        _updatingTimelines.TryRemove(serverTimelineUniqueKey, out removed);
                      }

                    }
                    catch (OperationCanceledException) { }
                  })
                  .Forget();
              }
            }
          }
        }
        catch (Exception ex)
        {
          // This logs failures of the scheduling pass itself, such as a cancelled lock wait. Sync
          // failures are logged in the continuation instead.
          ApplicationLog.WriteError(ex);
        }
      }
      finally
      {
        using (await _lock.LockAsync(_cancellationTokenSource.Token))
        {
          // The timer is re-armed only while running and not stopped.
          if (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
          {
            _updateTimer.Stop();
            // SyncInterval is multiplied by 1000 to get the timer interval. For example, 30
            // becomes 30000 ms, and a missing server gives 60 × 1000 = 60000 ms.
            _updateTimer.Interval = (_appSettings.GetSnapshot().GetServer()?.SyncInterval ?? 60) * 1000;
            _updateTimer.Start();
          }
        }
      }
    }
  }
}
