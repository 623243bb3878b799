using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Shared.AsyncHelpers
{
    /// <summary>
    /// One awaitable lock per key; holders of different keys do not wait for each other.
    /// </summary>
    public class AsyncLockWithKey
    {
        private readonly bool _removeUnusedLocks;
        private readonly Dictionary<object, Entry> _entries = new Dictionary<object, Entry>();

        /// <param name="removeUnusedLocks">Forget a key's lock once nobody holds or waits for it.</param>
        public AsyncLockWithKey(bool removeUnusedLocks)
        {
            _removeUnusedLocks = removeUnusedLocks;
        }

        public async Task<IDisposable> LockAsync(object key, CancellationToken cancellationToken = default(CancellationToken))
        {
            Entry entry;
            lock (_entries)
            {
                if (!_entries.TryGetValue(key, out entry))
                {
                    entry = new Entry();
                    _entries.Add(key, entry);
                }
                entry.Users++;
            }

            try
            {
                await entry.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                Leave(key, entry);
                throw;
            }

            return new Releaser(() =>
            {
                entry.Semaphore.Release();
                Leave(key, entry);
            });
        }

        private void Leave(object key, Entry entry)
        {
            lock (_entries)
            {
                entry.Users--;
                if (_removeUnusedLocks && entry.Users == 0)
                    _entries.Remove(key);
            }
        }

        private class Entry
        {
            public readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
            public int Users;
        }

        private class Releaser : IDisposable
        {
            private Action _release;

            public Releaser(Action release)
            {
                _release = release;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _release, null)?.Invoke();
            }
        }
    }
}
