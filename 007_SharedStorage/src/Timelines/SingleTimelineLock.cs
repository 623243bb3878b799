using System;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Represents a lock on a single timeline. It will provide the timeline the lock is for. Remember to call
    /// <see cref="Dispose"/> to release the lock.
    /// </summary>
    /// <remarks>
    /// Not thread safe &mdash; only the thread that created this lock should access it.
    /// </remarks>
    public class SingleTimelineLock : IDisposable
    {
        #region Instance fields and constructors

        private readonly IDisposable _timelineLock;

        /// <summary>
        /// Neither argument is checked for null; a null lock only fails later when this lock is
        /// disposed.
        /// </summary>
        public SingleTimelineLock(IDisposable timelineLock, Timeline timeline)
        {
            Timeline = timeline;
            _timelineLock = timelineLock;
        }

        #endregion

        #region Instance properties and indexers

        /// <summary>
        /// Timeline under lock.
        /// </summary>
        public Timeline Timeline { get; private set; }

        #endregion

        #region Instance methods

        /// <inheritdoc/>
        public void Dispose()
        {
            // Each call is passed straight to the wrapped lock, so disposing twice depends on how
            // that lock handles repeat disposal.
            _timelineLock.Dispose();
        }

        #endregion
    }
}
