using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Client.Licensing;
using CyveTor.Client.Storage.Synchronization;
using CyveTor.Client.Storage.Synchronization.Screenshots;
using CyveTor.Client.Synchronization;

namespace CyveTor.Client
{
    /// <summary>
    /// Starts timeline and screenshot synchronization for a server and reports each run on a status
    /// stream. A timeline or screenshot run is tracked by a key in _updatingSynchronizationShares,
    /// so the same key never has two runs at once.
    /// </summary>
    public class ServerSynchronizationService
    {
        private readonly TimelineSynchronizationFactory _timelineSynchronizationFactory;
        private readonly TimelineSynchronizationService _timelineSynchronizationService;

        private readonly ScreenshotSynchronizationFactory _screenshotSynchronizationFactory;
        private readonly ScreenshotSynchronizationService _screenshotSynchronizationService;

        private readonly ITimelineSynchronizerMaxChangeIdFilterProvider _maxChangeIdFilterProvider;

        private readonly AsyncLockWithKey _lock = new AsyncLockWithKey(true);
        /// <summary>
        /// The key is added when a run starts. It is removed when the run ends, and also when a
        /// retry is abandoned. While any key is present, WaitForSynchronizationToCompleteAsync
        /// keeps waiting.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _updatingSynchronizationShares = new ConcurrentDictionary<string, bool>();
         
        private readonly System.Reactive.Subjects.Subject<SynchronizationStatusChanged> _statusChangedSubject = new System.Reactive.Subjects.Subject<SynchronizationStatusChanged>();
         
        public ServerSynchronizationService(
            TimelineSynchronizationFactory timelineSynchronizationFactory,
            TimelineSynchronizationService timelineSynchronizationService,
            ScreenshotSynchronizationFactory screenshotSynchronizationFactory,
            ScreenshotSynchronizationService screenshotSynchronizationService,
            ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider = null)
        {
            _timelineSynchronizationFactory = timelineSynchronizationFactory;
            _timelineSynchronizationService = timelineSynchronizationService;

            _screenshotSynchronizationFactory = screenshotSynchronizationFactory;
            _screenshotSynchronizationService = screenshotSynchronizationService;
            _maxChangeIdFilterProvider = maxChangeIdFilterProvider;
        }

        public IObservable<SynchronizationStatusChanged> Observe()
        {
            // Subscribers get notifications on the task pool, never on the thread that raised
            // them.
            return _statusChangedSubject.ObserveOn(Schedulers.TaskPool);
        }
         
        /// <summary>
        /// Nothing here waits for the syncs to finish. Each timeline and the screenshots start as
        /// fire-and-forget async void runs while the per-server lock is held. Exceptions from
        /// getServer or the factories are logged, not thrown.
        /// </summary>
        public async Task SynchronizeAsync(Func<SettingsServer> getServer)
        {
            try
            { 
                var server = getServer();
                if (!ContinueSync(server))
                    return;

                // The lock is keyed by server id. It makes the TryAdd checks here wait until a
                // finishing run has removed its key under the same lock.
                using (await _lock.LockAsync(server.Id).ConfigureAwait(false))
                {
                    // A Replication server takes local changes, so the direction is LocalToRemote. Any
                    // other server type pulls from remote to local.
                    var synchronizationDirection = server.ServerType == SettingsServerType.Replication
                        ? TimelineSynchronizationDirection.LocalToRemote
                        : TimelineSynchronizationDirection.RemoteToLocal;

                    foreach (var timeline in server.Timelines)
                    {
                        var serverTimelineUniqueKey = ServerSynchronizationHelper.GetSynchronizationEntityKey(server.Id, SynchronizationEntityType.Timeline, timeline.SchemaName);

                        // TryAdd fails when this timeline is already syncing, so that run is left
                        // alone and no second one starts.
                        if (!_updatingSynchronizationShares.TryAdd(serverTimelineUniqueKey, true))
                            continue;
                        _statusChangedSubject.OnNext(new SynchronizationStatusChanged(server.Id, SynchronizationEntityType.Timeline, timeline.SchemaName, SynchronizationStatusChangeType.Started));

                        var local = _timelineSynchronizationFactory.CreateLocal(timeline);
                        var remote = _timelineSynchronizationFactory.CreateRemote(server, timeline);
                        var stateHandler = _timelineSynchronizationFactory.CreateHandler(server, timeline);

                        // Not awaited on purpose. The lock is released once all runs have started,
                        // not when they finish.
                        SynchronizeAsync(remote, local, stateHandler, synchronizationDirection, server, getServer, server.Id, timeline.SchemaName, serverTimelineUniqueKey);
                    }

                    // screenshots
                    var key = ServerSynchronizationHelper.GetSynchronizationEntityKey(server.Id, SynchronizationEntityType.Screenshots);
                    // Screenshots are only synced when publishing is on, and only one run per
                    // server at a time.
                    if (server.PublishScreenshots && _updatingSynchronizationShares.TryAdd(key, true))
                    {
                        _statusChangedSubject.OnNext(new SynchronizationStatusChanged(server.Id, SynchronizationEntityType.Screenshots, null, SynchronizationStatusChangeType.Started));

                        var local = _screenshotSynchronizationFactory.CreateLocal();
                        var remote = _screenshotSynchronizationFactory.CreateRemote(server);
                        var stateHandler = _screenshotSynchronizationFactory.CreateStateHandler();

                        SynchronizeScreenshotsAsync(remote, local, stateHandler, server, getServer, server.Id, key);
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        /// <summary>
        /// Runs one screenshot sync for the server snapshot captured at start. It stops early when
        /// licence, pause, publishing, URL or user no longer allow it.
        /// </summary>
        private async void SynchronizeScreenshotsAsync(IRemoteScreenshotSynchronizationDatabase remote, ILocalScreenshotSynchronizationDatabase local, DeviceScreenshotSynchronizationStateHandler stateHandler,
            SettingsServer server, Func<SettingsServer> getServer, string serverId, string publishScreenshotsKey)
        {
            using (Profiler.NewTask(nameof(ServerSynchronizationService) + ".SynchronizeScreenshots"))
            {
                try
                {
                    if (!ContinueScreenshotSync(getServer(), server))
                        return;

                    await _screenshotSynchronizationService.SynchronizeAsync(remote, local, stateHandler, () => ContinueScreenshotSync(getServer(), server), progress =>
                    {
                        _statusChangedSubject.OnNext(new SynchronizationStatusChanged(serverId, SynchronizationEntityType.Screenshots, null,
                            SynchronizationStatusChangeType.ProgressChanged, progress));
                    }, CancellationToken.None);

                    _statusChangedSubject.OnNext(new SynchronizationStatusChanged(serverId, SynchronizationEntityType.Screenshots, null, SynchronizationStatusChangeType.Completed));
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                    _statusChangedSubject.OnNext(new SynchronizationStatusChanged(serverId, SynchronizationEntityType.Screenshots, null, SynchronizationStatusChangeType.ErrorOccured, null, e));
                }
                finally
                {
                    // The key is removed under the server lock, so SynchronizeAsync cannot see a
                    // stale key between its checks.
                    using (await _lock.LockAsync(serverId))
                        _updatingSynchronizationShares.TryRemove(publishScreenshotsKey, out _);

                    // If the URL, user or the server itself changed during the run, a fresh sync
                    // starts with the new settings.
                    if (HasServerOrUserChanged(getServer(), server))
                        SynchronizeAsync(getServer).Forget();
                }
            }
        }

        /// <summary>
        /// Runs one timeline sync. If the local timeline is still master, it retries every 3 s and
        /// keeps the key held, so no parallel run starts in between.
        /// </summary>
        private async void SynchronizeAsync(IRemoteTimelineSynchronizationDatabase remote, ILocalTimelineSynchronizationDatabase local,
            CyveTor.Client.Storage.Synchronization.ITimelineSynchronizationStateHandler stateHandler, TimelineSynchronizationDirection synchronizationDirection, SettingsServer server,
            Func<SettingsServer> getServer, string serverId, string timelineSchemaName, string serverTimelineUniqueKey)
        {
            using (Profiler.NewTask(nameof(ServerSynchronizationService) + ".Synchronize"))
            {
                // Set to false only when a retry takes over the key. The retry then removes the
                // key when it finishes.
                var finishedUpdating = true;
                try
                {
                    if (!ContinueSync(getServer(), server, timelineSchemaName))
                        return;

                    await _timelineSynchronizationService.SynchronizeAsync(remote, local, stateHandler, synchronizationDirection, 1000, false, _maxChangeIdFilterProvider,
                        () => ContinueSync(getServer(), server, timelineSchemaName), progress =>
                        {
                            _statusChangedSubject.OnNext(new SynchronizationStatusChanged(serverId, SynchronizationEntityType.Timeline, timelineSchemaName,
                                SynchronizationStatusChangeType.ProgressChanged, progress));
                        }, CancellationToken.None);

                    _statusChangedSubject.OnNext(new SynchronizationStatusChanged(serverId, SynchronizationEntityType.Timeline, timelineSchemaName, SynchronizationStatusChangeType.Completed));
                }
                catch (LocalTimelineNotReplicaException)
                {
                    ApplicationLog.WriteInfo($"Local timeline ' {timelineSchemaName}' is not replica. Will retry in 3s.");
                    // The retry runs only if licence and pause still allow it. The timeline list
                    // and URL/user are not checked here; the next run's ContinueSync checks them.
                    await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);

                    if (ContinueSync(getServer()))
                    {
                        finishedUpdating = false;
                        SynchronizeAsync(remote, local, stateHandler, synchronizationDirection, server, getServer, serverId, timelineSchemaName, serverTimelineUniqueKey);
                    }
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                    _statusChangedSubject.OnNext(new SynchronizationStatusChanged(serverId, SynchronizationEntityType.Timeline, timelineSchemaName, SynchronizationStatusChangeType.ErrorOccured, null, e));
                }
                finally
                {
                    if (finishedUpdating)
                    {
                        using (await _lock.LockAsync(serverId))
                            _updatingSynchronizationShares.TryRemove(serverTimelineUniqueKey, out _);
                    }

                    // This also runs after a retry was scheduled, so a server change can start a
                    // new sync next to the retry.
                    if (HasServerOrUserChanged(getServer(), server))
                        SynchronizeAsync(getServer).Forget();
                }
            }
        }

        private bool ContinueSync(SettingsServer server)
        {
            // A null server, such as one that was removed, always means stop.
            return License.Current.SupportsAllFeatures() && server?.IsSyncPaused == false;
        }

        private bool ContinueSync(SettingsServer server, SettingsServer oldServer, string timelineSchemaName)
        {
            // Stops when the timeline is no longer listed or the URL or user changed.
            return ContinueSync(server) && server.Timelines.Any(t => t.SchemaName == timelineSchemaName && !HasServerOrUserChanged(server, oldServer));
        }

        private bool ContinueScreenshotSync(SettingsServer server, SettingsServer oldServer)
        {
            return ContinueSync(server) && server.PublishScreenshots && !HasServerOrUserChanged(server, oldServer);
        }

        private bool HasServerOrUserChanged(SettingsServer server, SettingsServer oldServer)
        {
            // Url and Username are compared case-insensitively. A null current server counts as
            // changed.
            return server == null || !oldServer.Url.EqualsIgnoringCase(server.Url) || !oldServer.Username.EqualsIgnoringCase(server.Username);
        }

        public async Task WaitForSynchronizationToCompleteAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(ServerSynchronizationService) + ".WaitForSynchronizationToComplete"))
            {
                // Polls every 100 ms until no run holds a key. Only the token ends it early.
                while (_updatingSynchronizationShares.Count > 0)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
                }
            }
        }
    }
}
