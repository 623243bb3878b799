using System;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Represents a lock on multiple timelines. It will provide all the timelines the lock is for. Remember to call
    /// <see cref="Dispose"/> to release the lock.
    /// </summary>
    /// <remarks>
    /// Not thread safe &mdash; only the thread that created this lock should access it.
    /// </remarks>
    public class MultiTimelineLock : IDisposable
    {
        #region Instance fields and constructors

        private readonly IDisposable _timelineLock;

        /// <summary>
        /// Neither argument is checked for null; a null lock only fails later when the lock is
        /// disposed.
        /// </summary>
        public MultiTimelineLock(IDisposable timelineLock, Timeline[] timelines)
        {
            Timelines = timelines;
            _timelineLock = timelineLock;
        }

        #endregion

        #region Instance properties and indexers

        public Timeline[] Timelines { get; private set; }

        #endregion

        #region Instance methods

        /// <inheritdoc/>
        public void Dispose()
        {
            // Disposing releases the underlying lock for every timeline at once; the timelines
            // array stays readable afterwards but is no longer guarded.
            _timelineLock.Dispose();
        }

        #endregion
    }
}
