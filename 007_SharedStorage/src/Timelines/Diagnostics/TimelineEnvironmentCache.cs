/*
 * Keeps an in-memory copy of timeline environments keyed by environment ID and fed from two sides.
 * Each save reported by the database updates one entry, and RefreshCacheIfStaleAsync reloads the
 * whole list when it is stale. Both paths change the cache manager under one lock and publish each
 * changed value on a subject that subscribers read through Observe.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Caching;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineEnvironmentCache : IDisposable
    {
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

        // Synchronized data, synchronized by syncRoot.
        private readonly TimestampedValueCacheManager<string, TimelineEnvironment> _cacheManager;
        private readonly object _syncRoot = new object();

        private readonly IDisposable _timelineEnvironmentSavedSubscription;

        private readonly System.Reactive.Subjects.Subject<CachedValueUpdated<string, TimelineEnvironment>> _cacheUpdatedSubject;

        public TimelineEnvironmentCache( TimelineEnvironmentDatabase timelineEnvironmentDatabase ) {
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;

            // Entries are versioned by their timestamp, with a null entry giving a null timestamp,
            // and keyed by environment ID.
            _cacheManager = new TimestampedValueCacheManager<string, TimelineEnvironment>(
                te => te == null ? null : te.Timestamp,
                te => te.Environment.EnvironmentId
            );

            // Because the subscription is made in the constructor, saves are applied from
            // construction until Dispose.
            _timelineEnvironmentSavedSubscription = timelineEnvironmentDatabase.Observe()
                .Subscribe( OnTimelineEnvironmentSaved );

            _cacheUpdatedSubject = new System.Reactive.Subjects.Subject<CachedValueUpdated<string, TimelineEnvironment>>();
        }

        public TimelineEnvironment[] TimelineEnvironments { get { return _cacheManager.Values; } }

        public TimelineEnvironment Get( string environmentId ) {
            lock( _syncRoot )
                return _cacheManager.Get( environmentId );
        }

        public async Task<TimelineEnvironment[]> RefreshCacheIfStaleAsync( TimeSpan maxAge, CancellationToken cancellationToken ) {
            TimelineEnvironment[] currentEnvironments;
            // Checks staleness and snapshots the list under the lock, then queries the database
            // outside it so that other callers are not blocked during the await.
            lock( _syncRoot ) {
                if( !_cacheManager.IsListStale( maxAge ) )
                    return TimelineEnvironments;

                // Copy array, so we don't have to query database while locking.
                currentEnvironments = TimelineEnvironments;
            }

            var freshTimelineEnvironments = await _timelineEnvironmentDatabase.GetAllAsync( cancellationToken ).ConfigureAwait( false );
            lock( _syncRoot ) {
                // Staleness is checked again because another caller may have refreshed while this
                // one awaited. If so, the fresh results are dropped and the current list is
                // returned.
                if( _cacheManager.IsListStale( maxAge ) ) {
                    foreach( var value in _cacheManager.UpdateList( currentEnvironments, freshTimelineEnvironments ) )
                        _cacheUpdatedSubject.OnNext( value );
                }

                return TimelineEnvironments;
            }
        }

        public IObservable<CachedValueUpdated<string, TimelineEnvironment>> Observe() {
            // Delivery moves to the task pool, so subscribers do not run on the thread that holds
            // the lock during OnNext.
            return _cacheUpdatedSubject.ObserveOn( Schedulers.TaskPool );
        }

        #region Event handlers

        private void OnTimelineEnvironmentSaved( TimelineEnvironmentSaved value ) {
            lock (_syncRoot) {
                var updated = _cacheManager.Update( value.EnvironmentId, value.TimelineEnvironmentAfterSave );
                if (updated != null)
                    _cacheUpdatedSubject.OnNext( updated );
            }
        }

        #endregion

        #region Disposing

        public void Dispose() {
            _timelineEnvironmentSavedSubscription.Dispose();
        }

        #endregion
    }
}
