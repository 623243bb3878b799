using System;
using System.Threading;
using Oblatix.CyveTor.Shared;
using CyveTor.Client.Synchronization;

namespace CyveTor.Client.TagCombinations.ServerTagCombinations
{
    /// <summary>
    /// Synchronizes the tag combination list at once and then every sync interval of the primary
    /// server (180 s by default).
    /// </summary>
    public class ServerTagCombinationListSynchronizationScheduler
    {
        private readonly ServerTagCombinationListSynchronizationService _synchronizationService;
        private readonly GlobalAppSettings _appSettings;
        private readonly object _syncRoot = new object();
        private Timer _timer;
        private CancellationTokenSource _cancellationTokenSource;

        public ServerTagCombinationListSynchronizationScheduler(ServerTagCombinationListSynchronizationService synchronizationService, GlobalAppSettings appSettings)
        {
            _synchronizationService = synchronizationService;
            _appSettings = appSettings;
        }

        public void Start()
        {
            lock (_syncRoot)
            {
                if (_timer != null)
                    throw new InvalidOperationException("Already started");

                _cancellationTokenSource = new CancellationTokenSource();
                _timer = new Timer(_ => OnTimer(), null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            }
        }

        public void Stop()
        {
            lock (_syncRoot)
            {
                _timer?.Dispose();
                _timer = null;
                _cancellationTokenSource?.Cancel();
            }
        }

        private async void OnTimer()
        {
            CancellationToken cancellationToken;
            lock (_syncRoot)
            {
                if (_timer == null)
                    return;
                cancellationToken = _cancellationTokenSource.Token;
            }

            await _synchronizationService.SynchronizeAsync(cancellationToken).ConfigureAwait(false);

            lock (_syncRoot)
            {
                var interval = _appSettings.GetSnapshot().GetServer()?.SyncInterval ?? 180;
                _timer?.Change(TimeSpan.FromSeconds(interval), Timeout.InfiniteTimeSpan);
            }
        }
    }
}
