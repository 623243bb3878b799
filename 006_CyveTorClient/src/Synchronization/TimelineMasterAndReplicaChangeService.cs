/*
 * Startup service that runs the master/replica timeline check through
 * TimelineMasterAndReplicaChanger. A check runs each time the app settings subscription fires and
 * again every minute from a timer. Each check is fire-and-forget, and a counter tracks how many
 * are still running. StopAsync stops the timer, drops the subscription and cancels the shared
 * token, then polls until that counter reaches zero.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.StartupServices;

namespace CyveTor.Client.Synchronization
{
    public class TimelineMasterAndReplicaChangeService : IStartupService
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly TimelineMasterAndReplicaChanger _changer;
        /// <summary>
        /// Its Elapsed handler runs on a thread-pool thread, so checks can overlap with
        /// settings-driven ones; the changer's lock serializes them.
        /// </summary>
        private readonly System.Timers.Timer _checkTimer;
        private IDisposable _settingsSubscription;
        /// <summary>
        /// Number of checks currently running. It is changed only through Interlocked and read by
        /// StopAsync.
        /// </summary>
        private int _checkCount;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public TimelineMasterAndReplicaChangeService(GlobalAppSettings appSettings, TimelineMasterAndReplicaChanger changer)
        {
            _appSettings = appSettings;
            _changer = changer;
            // 1 minute becomes 60000 ms. System.Timers.Timer repeats by default, so this fires
            // every minute until stopped.
            _checkTimer = new System.Timers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);
            _checkTimer.Elapsed += (sender, args) => CheckTimelines();
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _settingsSubscription = _appSettings.Subscribe(_ => CheckTimelines());

            _checkTimer.Start();

            return Task.FromResult(StartupServiceStartResult.Completed);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _checkTimer.Stop();

            _settingsSubscription?.Dispose();
            // Cancelling the token makes any running check end early, so the wait loop below does
            // not stall on a long pass.
            _cancellationTokenSource.Cancel();

            // Polls every 100 ms. If the caller's token is cancelled, Task.Delay throws and the
            // wait ends before running checks finish.
            while (_checkCount > 0)
            {
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// This is async void, so no caller can observe its exceptions. Every failure is therefore
        /// caught here and logged.
        /// </summary>
        private async void CheckTimelines()
        {
            // The increment happens synchronously before the first await, so StopAsync already
            // counts a check that has just begun.
            Interlocked.Increment(ref _checkCount);

            try
            {
                await _changer.CheckTimelinesAsync(_cancellationTokenSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                // The count is decremented in finally so a failed or cancelled check cannot leave
                // StopAsync waiting forever.
                Interlocked.Decrement(ref _checkCount);
            }
        }
    }
}
