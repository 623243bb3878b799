using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines.Caching
{
    /// <summary>
    /// The timelines as last saved, kept current from the timeline service's saved events, and
    /// the changes saved after the positions of open change subscriptions, so subscribers can
    /// read new changes without the database. The list is loaded on first use.
    /// </summary>
    public class TimelineCache : ITimelineCache, IDisposable
    {
        private readonly ITimelineService _timelineService;
        private readonly IDisposable _timelineSavedSubscription;
        private readonly Subject<TimelineCacheUpdated> _timelineCacheUpdatedSubject = new Subject<TimelineCacheUpdated>();
        private readonly object _syncRoot = new object();
        private readonly Dictionary<string, Timeline> _timelines = new Dictionary<string, Timeline>();
        private readonly Dictionary<string, CachedChanges> _changesByTimelineKey = new Dictionary<string, CachedChanges>();
        private readonly Dictionary<Guid, Tuple<string, RandomSequence>> _changeSubscriptions = new Dictionary<Guid, Tuple<string, RandomSequence>>();
        private Stopwatch _listAge;

        public TimelineCache(ITimelineService timelineService, IObservable<TimelineSavedEvent> timelineSavedObservable)
        {
            _timelineService = timelineService;
            _timelineSavedSubscription = timelineSavedObservable.Subscribe(OnTimelineSaved);
        }

        public IObservable<TimelineCacheUpdated> TimelineCacheUpdated => _timelineCacheUpdatedSubject;

        public Timeline[] Timelines
        {
            get
            {
                if (_listAge == null)
                    RefreshTimelineListIfStaleAsync(TimeSpan.MaxValue, CancellationToken.None).GetAwaiter().GetResult();
                lock (_syncRoot)
                    return _timelines.Values.ToArray();
            }
        }

        public Timeline Get(string timelineKey)
        {
            return Timelines.FirstOrDefault(t => t.TimelineKey == timelineKey);
        }

        public async Task<Timeline[]> RefreshTimelineListIfStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken)
        {
            lock (_syncRoot)
            {
                if (_listAge != null && _listAge.Elapsed < maxAge)
                    return _timelines.Values.ToArray();
            }
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            var updates = new List<TimelineCacheUpdated>();
            lock (_syncRoot)
            {
                foreach (var key in _timelines.Keys.Except(timelines.Select(t => t.TimelineKey)).ToArray())
                {
                    _timelines.Remove(key);
                    updates.Add(new TimelineCacheUpdated(key, null));
                }
                foreach (var timeline in timelines)
                {
                    if (SetTimeline(timeline))
                        updates.Add(new TimelineCacheUpdated(timeline.TimelineKey, timeline));
                }
                _listAge = Stopwatch.StartNew();
            }
            updates.ForEach(_timelineCacheUpdatedSubject.OnNext);
            return timelines;
        }

        public async Task<Timeline> RefreshTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            bool updated;
            lock (_syncRoot)
            {
                if (timeline == null)
                    updated = _timelines.Remove(timelineKey);
                else
                    updated = SetTimeline(timeline);
            }
            if (updated)
                _timelineCacheUpdatedSubject.OnNext(new TimelineCacheUpdated(timelineKey, timeline));
            return timeline;
        }

        public Guid CreateChangeSubscription(string timelineKey, RandomSequence position)
        {
            var subscription = Guid.NewGuid();
            lock (_syncRoot)
                _changeSubscriptions.Add(subscription, Tuple.Create(timelineKey, position));
            return subscription;
        }

        public void UpdateChangeSubscription(Guid subscription, RandomSequence position)
        {
            lock (_syncRoot)
            {
                var timelineKey = _changeSubscriptions[subscription].Item1;
                _changeSubscriptions[subscription] = Tuple.Create(timelineKey, position);
                TrimChanges(timelineKey);
            }
        }

        public void DeleteChangeSubscription(Guid subscription)
        {
            lock (_syncRoot)
            {
                Tuple<string, RandomSequence> entry;
                if (_changeSubscriptions.TryGetValue(subscription, out entry))
                {
                    _changeSubscriptions.Remove(subscription);
                    TrimChanges(entry.Item1);
                }
            }
        }

        /// <summary>
        /// True when the cache holds every change saved after afterChange.
        /// </summary>
        public bool IsChangeCacheValid(string timelineKey, RandomSequence afterChange)
        {
            lock (_syncRoot)
            {
                CachedChanges cached;
                return _changesByTimelineKey.TryGetValue(timelineKey, out cached) && cached.IndexAfter(afterChange) >= 0;
            }
        }

        public Change[] GetChanges(string timelineKey, RandomSequence afterChange, int maxChangeCount)
        {
            lock (_syncRoot)
            {
                CachedChanges cached;
                if (!_changesByTimelineKey.TryGetValue(timelineKey, out cached) || cached.IndexAfter(afterChange) < 0)
                    throw new InvalidOperationException("Changes after " + afterChange + " are not cached for timeline " + timelineKey);
                return cached.Changes.Skip(cached.IndexAfter(afterChange)).Take(maxChangeCount).ToArray();
            }
        }

        public void Dispose()
        {
            _timelineSavedSubscription.Dispose();
        }

        private void OnTimelineSaved(TimelineSavedEvent savedEvent)
        {
            var timelineKey = (savedEvent.TimelineAfterSave ?? savedEvent.TimelineBeforeSave).TimelineKey;
            bool updated;
            lock (_syncRoot)
            {
                if (savedEvent.TimelineAfterSave == null)
                {
                    updated = _timelines.Remove(timelineKey);
                    _changesByTimelineKey.Remove(timelineKey);
                }
                else
                {
                    updated = SetTimeline(savedEvent.TimelineAfterSave);
                    if (savedEvent.Changes.Length > 0)
                        AddChanges(timelineKey, savedEvent.AfterChangeId, savedEvent.Changes);
                }
            }
            if (updated)
                _timelineCacheUpdatedSubject.OnNext(new TimelineCacheUpdated(timelineKey, savedEvent.TimelineAfterSave));
        }

        /// <summary>
        /// An older copy never replaces a newer one.
        /// </summary>
        private bool SetTimeline(Timeline timeline)
        {
            Timeline current;
            if (_timelines.TryGetValue(timeline.TimelineKey, out current) &&
                (Equals(current.Timestamp, timeline.Timestamp) || (current.Timestamp != null && timeline.Timestamp != null && current.Timestamp.Sequence > timeline.Timestamp.Sequence)))
                return false;
            _timelines[timeline.TimelineKey] = timeline;
            return true;
        }

        /// <summary>
        /// Changes that do not follow the cached ones start the cache over.
        /// </summary>
        private void AddChanges(string timelineKey, RandomSequence afterChangeId, Change[] changes)
        {
            CachedChanges cached;
            if (!_changesByTimelineKey.TryGetValue(timelineKey, out cached) || !Equals(cached.LastChangeId, afterChangeId))
                _changesByTimelineKey[timelineKey] = cached = new CachedChanges(afterChangeId);
            cached.Changes.AddRange(changes);
            TrimChanges(timelineKey);
        }

        /// <summary>
        /// Keeps only the changes after the earliest subscription position of the timeline.
        /// </summary>
        private void TrimChanges(string timelineKey)
        {
            CachedChanges cached;
            if (!_changesByTimelineKey.TryGetValue(timelineKey, out cached))
                return;
            var indexes = _changeSubscriptions.Values
                .Where(s => s.Item1 == timelineKey)
                .Select(s => cached.IndexAfter(s.Item2))
                .Where(i => i >= 0)
                .ToArray();
            var keepFrom = indexes.Length == 0 ? cached.Changes.Count : indexes.Min();
            if (keepFrom == 0)
                return;
            cached.FirstAfterChangeId = cached.Changes[keepFrom - 1].ChangeId;
            cached.Changes.RemoveRange(0, keepFrom);
        }

        private class CachedChanges
        {
            public CachedChanges(RandomSequence firstAfterChangeId)
            {
                FirstAfterChangeId = firstAfterChangeId;
            }

            /// <summary>
            /// The change just before the first cached one.
            /// </summary>
            public RandomSequence FirstAfterChangeId { get; set; }

            public List<Change> Changes { get; } = new List<Change>();

            public RandomSequence LastChangeId => Changes.Count == 0 ? FirstAfterChangeId : Changes[Changes.Count - 1].ChangeId;

            /// <summary>
            /// Index of the first cached change after the given one, or -1 when the cache does not
            /// reach back to it.
            /// </summary>
            public int IndexAfter(RandomSequence changeId)
            {
                if (Equals(changeId, FirstAfterChangeId))
                    return 0;
                var index = Changes.FindIndex(c => c.ChangeId.Equals(changeId));
                return index < 0 ? -1 : index + 1;
            }
        }
    }
}
