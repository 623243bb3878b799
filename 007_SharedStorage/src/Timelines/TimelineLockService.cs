using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// One holder at a time per timeline key for read-modify-save sequences within the process.
    /// </summary>
    public class TimelineLockService
    {
        private readonly ITimelineService _timelineService;
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new ConcurrentDictionary<string, SemaphoreSlim>();

        public TimelineLockService(ITimelineService timelineService)
        {
            _timelineService = timelineService;
        }

        /// <summary>
        /// Throws TimeoutException when the lock is not free within timeout.
        /// </summary>
        public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var timelineLock = _locks.GetOrAdd(timelineKey, _ => new SemaphoreSlim(1, 1));
            if (!await timelineLock.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
                throw new TimeoutException("Timeline is locked: " + timelineKey);
            return new Releaser(timelineLock);
        }

        /// <summary>
        /// The timeline is read after the lock is taken; it is null when the timeline does not
        /// exist.
        /// </summary>
        public async Task<SingleTimelineLock> LockAndGetTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var timelineLock = await LockTimelineForUpdateAsync(timelineKey, timeout, cancellationToken).ConfigureAwait(false);
            try
            {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                return new SingleTimelineLock(timelineLock, timeline);
            }
            catch
            {
                timelineLock.Dispose();
                throw;
            }
        }

        private sealed class Releaser : IDisposable
        {
            private SemaphoreSlim _semaphore;

            public Releaser(SemaphoreSlim semaphore)
            {
                _semaphore = semaphore;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _semaphore, null)?.Release();
            }
        }
    }
}
