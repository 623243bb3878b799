using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CyveTor.Storage;

namespace Shared.Storage.Caching
{
    /// <summary>
    /// Values by key, versioned by their timestamps, with the time of the last full list load.
    /// Not synchronized: the owner locks around every call.
    /// </summary>
    public class TimestampedValueCacheManager<TKey, TValue> where TValue : class
    {
        private readonly Func<TValue, RandomSequence> _getTimestamp;
        private readonly Func<TValue, TKey> _getKey;
        private readonly Dictionary<TKey, TValue> _values = new Dictionary<TKey, TValue>();
        private TValue[] _valueArray = new TValue[0];
        private Stopwatch _listAge;

        public TimestampedValueCacheManager(Func<TValue, RandomSequence> getTimestamp, Func<TValue, TKey> getKey)
        {
            _getTimestamp = getTimestamp;
            _getKey = getKey;
        }

        /// <summary>
        /// Replaced as a whole on each change, so it may be read without the owner's lock.
        /// </summary>
        public TValue[] Values => _valueArray;

        public TValue Get(TKey key)
        {
            return _values.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>
        /// A list that was never loaded is always stale.
        /// </summary>
        public bool IsListStale(TimeSpan maxAge)
        {
            return _listAge == null || _listAge.Elapsed >= maxAge;
        }

        /// <summary>
        /// Replaces the list with freshValues, read while currentValues was cached. A key whose
        /// cached value changed since currentValues was taken keeps the newer cached value.
        /// Returns the changes made.
        /// </summary>
        public CachedValueUpdated<TKey, TValue>[] UpdateList(TValue[] currentValues, TValue[] freshValues)
        {
            var current = currentValues.ToDictionary(_getKey);
            var fresh = freshValues.ToDictionary(_getKey);
            var updates = new List<CachedValueUpdated<TKey, TValue>>();

            foreach (var key in _values.Keys.Union(fresh.Keys).ToArray())
            {
                var cachedValue = Get(key);
                current.TryGetValue(key, out var currentValue);
                if (!Equals(_getTimestamp(cachedValue), _getTimestamp(currentValue)))
                    continue;

                fresh.TryGetValue(key, out var freshValue);
                var updated = Update(key, freshValue);
                if (updated != null)
                    updates.Add(updated);
            }

            _listAge = Stopwatch.StartNew();
            return updates.ToArray();
        }

        /// <summary>
        /// A null value removes the key. Returns null when the timestamp is unchanged.
        /// </summary>
        public CachedValueUpdated<TKey, TValue> Update(TKey key, TValue value)
        {
            var oldValue = Get(key);
            if (Equals(_getTimestamp(oldValue), _getTimestamp(value)))
                return null;

            if (value == null)
                _values.Remove(key);
            else
                _values[key] = value;
            _valueArray = _values.Values.ToArray();

            return new CachedValueUpdated<TKey, TValue>(key, oldValue, value);
        }
    }
}
