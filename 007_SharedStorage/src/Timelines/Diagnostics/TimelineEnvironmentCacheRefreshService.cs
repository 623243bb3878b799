/*
 * Keeps the timeline environment cache current in the background. Start launches a loop that
 * forces one refresh and then, every 30 seconds, refreshes if the list is older than 30 seconds;
 * stop cancels the loop. Refresh errors are logged and retried on the next cycle.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineEnvironmentCacheRefreshService : IStartupService
    {
        private readonly TimelineEnvironmentCache _timelineEnvironmentCache;
        private Task _refreshTask;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public TimelineEnvironmentCacheRefreshService( TimelineEnvironmentCache timelineEnvironmentCache ) {
            _timelineEnvironmentCache = timelineEnvironmentCache;
        }

        /// <summary>
        /// Returns Pass at once without awaiting the loop. The loop runs on the service's own
        /// cancellation source rather than on the startup token.
        /// </summary>
        public Task<StartupServiceStartResult> StartAsync( CancellationToken cancellationToken ) {
            _refreshTask = StartRefreshingAsync( _cancellationTokenSource.Token );
            return Task.FromResult( StartupServiceStartResult.Pass );
        }

        public Task StopAsync( CancellationToken cancellationToken ) {
            _cancellationTokenSource.Cancel();
            // Waits for the loop to end or for one minute to pass, whichever comes first. WhenAny
            // does not rethrow the loop's cancellation.
            return Task.WhenAny( _refreshTask, Task.Delay( System.TimeSpan.FromMinutes( 1 ), cancellationToken ) );
        }

        private async Task StartRefreshingAsync( CancellationToken cancellationToken ) {
            // Object observers.
            using( _timelineEnvironmentCache.Observe().Subscribe() ) {
                // Initial "forced" refresh.
                try {
                    // The filter catches errors only while no cancellation is requested, so a
                    // cancellation during stop escapes and ends the loop.
                    await _timelineEnvironmentCache.RefreshCacheIfStaleAsync( System.TimeSpan.FromSeconds( 0 ), cancellationToken ).ConfigureAwait( false );
                } catch( Exception ex ) when( !cancellationToken.IsCancellationRequested ) {
                    // The next cycle tries again.
                    ApplicationLog.WriteError( ex );
                }

                // Service refreshes.
                while( !cancellationToken.IsCancellationRequested ) {
                    // On cancellation this delay throws and ends the task. The check below covers
                    // a cancellation that arrives just after the delay completes.
                    await Task.Delay( 30000, cancellationToken ).ConfigureAwait( false );

                    if( cancellationToken.IsCancellationRequested )
                        return;

                    try {
                        await _timelineEnvironmentCache.RefreshCacheIfStaleAsync( System.TimeSpan.FromSeconds( 30 ), cancellationToken ).ConfigureAwait( false );
                    } catch( Exception ex ) when( !cancellationToken.IsCancellationRequested ) {
                        // The next cycle tries again.
                        ApplicationLog.WriteError( ex );
                    }
                }
            }
        }
    }
}
