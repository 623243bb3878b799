using System;
using System.Threading.Tasks;
using Shared.Storage.Timelines.Caching;

namespace CyveTor.Client.Storage.Timelines
{
    /// <summary>
    /// Wait completes once the timeline cache has reported an update since the last Reset.
    /// </summary>
    public class TimelineCacheUpdateWaiter
    {
        private readonly object _syncRoot = new object();
        private TaskCompletionSource<bool> _updated = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public TimelineCacheUpdateWaiter(IObservable<TimelineCacheUpdated> timelineCacheUpdatedObservable)
        {
            timelineCacheUpdatedObservable.Subscribe(_ =>
            {
                lock (_syncRoot)
                    _updated.TrySetResult(true);
            });
        }

        public Task Wait()
        {
            lock (_syncRoot)
                return _updated.Task;
        }

        public void Reset()
        {
            lock (_syncRoot)
            {
                if (_updated.Task.IsCompleted)
                    _updated = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
    }
}
