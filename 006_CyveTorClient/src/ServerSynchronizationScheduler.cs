/*
 * Keeps one pending synchronization deadline per server. A one-second System.Timers timer scans
 * the deadlines, starts an unawaited synchronization for each due server that is still configured,
 * and reschedules that server at its interval. App-settings snapshots and license flips both go
 * through SetServers, which drops entries for removed or paused servers and brings forward syncs
 * for new servers, changed URLs, newly listed schema names or newly enabled screenshot publishing.
 * State changes happen under _syncRoot, and callbacks check the fields nulled by StopAsync so that
 * late events are ignored. Entries are created only while the current license supports all
 * features.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using CyveTor.Client.Licensing;
using CyveTor.Client.Synchronization;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Timer = System.Timers.Timer;

namespace CyveTor.Client
{
    /// <summary>
    /// Holds a deadline measured from the moment the object is constructed.
    /// </summary>
    public class ScheduledServerSynchronization
    {
        private readonly Stopwatch _syncTimer;
        public readonly TimeSpan _nextSyncTime;

        public string ServerId { get; }
        /// <summary>
        /// Turns negative once the deadline is overdue: 3 s scheduled with 5 s elapsed gives -2 s,
        /// which the timer treats as due.
        /// </summary>
        public TimeSpan TimeUntilNextSync => _nextSyncTime - _syncTimer.Elapsed;

        public ScheduledServerSynchronization(string serverId, TimeSpan nextSyncTime)
        {
            ServerId = serverId;
            _syncTimer = Stopwatch.StartNew();
            _nextSyncTime = nextSyncTime;
        }
    }

    public class ServerSynchronizationScheduler
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly ServerSynchronizationService _serverSynchronizationService;
        private readonly IObservable<LicenseChanged> _licenseChangedObservable;
        private Timer _updateTimer;
        private IDisposable _licenseSubscription;
        private IDisposable _appSettingsSubscription;
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Keyed by server Id and replaced as a whole on each settings change, so SetServers can
        /// keep the previous dictionary as its set of old servers.
        /// </summary>
        private Dictionary<string, SettingsServer> _servers = new Dictionary<string, SettingsServer>(); 
        /// <summary>
        /// Holds at most one pending entry per server Id. Entries are added or replaced by Schedule
        /// and removed when due or when their server goes.
        /// </summary>
        private readonly ConcurrentDictionary<string, ScheduledServerSynchronization> _scheduledServers = new ConcurrentDictionary<string, ScheduledServerSynchronization>();

        public ServerSynchronizationScheduler(GlobalAppSettings appSettings, ServerSynchronizationService serverSynchronizationService, IObservable<LicenseChanged> licenseChangedObservable)
        {
            _appSettings = appSettings;
            _serverSynchronizationService = serverSynchronizationService;
            _licenseChangedObservable = licenseChangedObservable;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            lock (_syncRoot)
            {
                // A second start throws. After StopAsync has set the timer to null, starting again
                // is allowed.
                if (_updateTimer != null)
                {
                    throw new InvalidOperationException("Already started");
                }

                _licenseSubscription = _licenseChangedObservable.Subscribe(OnLicenseChanged);
                // The 1000 ms tick sets how fine scheduling can be: a due entry is picked up up to
                // a second late.
                _updateTimer = new Timer(1000);
                _updateTimer.Elapsed += (_, __) => OnUpdateTimerElapsed();
                _updateTimer.Start();

                // get initial state
                lock (_syncRoot)
                {
                    _appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
                    // The server dictionary is empty at this point, so every valid server counts
                    // as new and is due about 3 s later.
                    SetServers(License.Current, _appSettings.GetSnapshot().GetAllValidServers().ToArray());
                }
            }

            return Task.FromResult(true);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            lock (_syncRoot)
            {
                _licenseSubscription?.Dispose();
                _licenseSubscription = null;

                _appSettingsSubscription?.Dispose();
                _appSettingsSubscription = null;

                _updateTimer?.Dispose();
                _updateTimer = null;
                // Reset to empty so that a later start treats every server as new again.
                _servers = new Dictionary<string, SettingsServer>();

                _scheduledServers.Clear();
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Uses the same time for both cases, so an existing deadline can only move earlier: with
        /// 10 s left, asking for 60 s keeps it and asking for 2 s replaces it. Does nothing when
        /// the scheduler is not started.
        /// </summary>
        public void Schedule(string serverId, TimeSpan time)
        {
            lock (_syncRoot)
            {
                if (_updateTimer == null)
                {
                    return;
                }

                Schedule(serverId, time, time);
            }
        }

        private void OnUpdateTimerElapsed()
        {
            lock (_syncRoot)
            {
                if (_updateTimer == null)
                {
                    return;
                }

                foreach (var scheduledSync in _scheduledServers.Values)
                {
                    // Enumerating a ConcurrentDictionary allows the removals made inside this
                    // loop.
                    if (scheduledSync.TimeUntilNextSync <= TimeSpan.Zero)
                    {
                        var server = _servers.GetValueOrDefault(scheduledSync.ServerId);

                        // Removed before rescheduling, so the private Schedule finds no entry and
                        // uses the interval as a fresh deadline. An entry whose server is gone is
                        // simply dropped.
                        _scheduledServers.TryRemove(scheduledSync.ServerId, out var sync);

                        if (server != null)
                        {
                            using (Profiler.NewTask("ServerSynchronizationScheduler.Synchronize"))
                            {
                                // The delegate reads the server under the lock when it is invoked,
                                // so the sync gets the latest settings, or null if the server was
                                // removed in the meantime. The returned task is not awaited.
                                _serverSynchronizationService.SynchronizeAsync(() =>
                                {
                                    lock (_syncRoot)
                                    {
                                        return _servers.GetValueOrDefault(server.Id);
                                    }
                                }).Forget();
                            }
                            Schedule(server.Id, GetSyncInterval(server));
                        }
                    }
                }
            }
        }

        private void OnLicenseChanged(LicenseChanged licenseChanged)
        {
            lock (_syncRoot)
            {
                // Only a change in SupportsAllFeatures matters, and events that arrive after
                // StopAsync are ignored.
                if (_licenseSubscription == null || licenseChanged.LicenseAfterChange.SupportsAllFeatures() == licenseChanged.LicenseBeforeChange.SupportsAllFeatures())
                {
                    return;
                }

                // Passing null keeps the current server list but makes oldServers empty, so every
                // server is scheduled as if newly added.
                SetServers(licenseChanged.LicenseAfterChange, null);
            }
        }

        private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            lock (_syncRoot)
            {
                if (_appSettingsSubscription == null)
                {
                    return;
                }

                SetServers(License.Current, appSettingsSnapshot.GetAllValidServers().ToArray());
            }
        }

        private TimeSpan GetSyncInterval(SettingsServer settingsServer)
        {
            // Uses 180 seconds when the server has no SyncInterval; SyncInterval 60 gives 60 s.
            return TimeSpan.FromSeconds(settingsServer.SyncInterval ?? 180);
        }

        /// <summary>
        /// With no entry, the deadline becomes timeIfNotScheduled. An entry with more time left
        /// than timeIfAlreadyScheduled is replaced by a deadline of timeIfAlreadyScheduled;
        /// otherwise it is kept. For example, a new server with no entry gets 3 s, but with 500 s
        /// left and a 180 s interval it gets 180 s.
        /// </summary>
        private void Schedule(string serverId, TimeSpan timeIfNotScheduled, TimeSpan timeIfAlreadyScheduled)
        {
            // Checks License.Current, not the license object passed to SetServers.
            if (!License.Current.SupportsAllFeatures())
            {
                return;
            }

            var existingSync = _scheduledServers.GetValueOrDefault(serverId);
            var timeToSchedule = existingSync == null ? timeIfNotScheduled : timeIfAlreadyScheduled;

            if (existingSync == null || existingSync.TimeUntilNextSync > timeIfAlreadyScheduled)
            {
                _scheduledServers[serverId] = new ScheduledServerSynchronization(serverId, timeToSchedule);
            }
        }

        private void SetServers(License license, SettingsServer[] servers)
        {
            var oldServers = servers != null ? _servers : new Dictionary<string, SettingsServer>();

            if (servers != null)
            {
                _servers = servers.ToDictionary(s => s.Id);
            }

            // A license without all features empties the schedule, although the server list above
            // has already been updated.
            if (license.SupportsAllFeatures() == false)
            {
                _scheduledServers.Clear();
                return;
            }

            foreach (var id in _scheduledServers.Keys)
            {
                // Drops pending entries for servers that are no longer configured or whose sync is
                // paused.
                if (!_servers.ContainsKey(id) || _servers[id].IsSyncPaused)
                {
                    _scheduledServers.TryRemove(id, out var server);
                }
            }

            foreach (var server in _servers.Values)
            {
                var oldServer = oldServers.GetValueOrDefault(server.Id);
                if (oldServer != null)
                {
                    if (server.Url != oldServer.Url)
                    {
                        // A changed URL makes the server due at the next tick.
                        Schedule(server.Id, TimeSpan.FromSeconds(0));
                    }
                    else if (server.Timelines.Select(t => t.SchemaName).Except(oldServer.Timelines.Select(t => t.SchemaName)).Any())
                    {
                        Schedule(server.Id, TimeSpan.FromSeconds(3));
                    }
                    else if (oldServer.PublishScreenshots == false && server.PublishScreenshots)
                    {
                        Schedule(server.Id, TimeSpan.FromSeconds(3));
                    }
                }
                else
                {
                    // A server not seen before is due in 3 s, or is pulled in to its interval if
                    // it already has a later deadline.
                    Schedule(server.Id, TimeSpan.FromSeconds(3), GetSyncInterval(server));
                }
            }
        }
    }
}
