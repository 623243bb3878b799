using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Shared.AsyncHelpers
{
    /// <summary>
    /// A lock that can be awaited; disposing what LockAsync returns releases it. Not reentrant.
    /// </summary>
    public class AsyncLock
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public async Task<IDisposable> LockAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new Releaser(_semaphore);
        }

        /// <summary>
        /// Throws TimeoutException when the lock is not free within the timeout.
        /// </summary>
        public async Task<IDisposable> LockAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (!await _semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
                throw new TimeoutException($"The lock was not acquired within {timeout}.");
            return new Releaser(_semaphore);
        }

        private class Releaser : IDisposable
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
