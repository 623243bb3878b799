using System.Collections;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Shared
{
    /// <summary>
    /// A dictionary that copies its entries when built, so later changes to the source do not show
    /// through.
    /// </summary>
    public class ReadOnlyDictionary<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>
    {
        public static readonly ReadOnlyDictionary<TKey, TValue> Empty = new ReadOnlyDictionary<TKey, TValue>(new KeyValuePair<TKey, TValue>[0]);

        private readonly Dictionary<TKey, TValue> _dictionary;

        public ReadOnlyDictionary(IEnumerable<KeyValuePair<TKey, TValue>> entries, IEqualityComparer<TKey> comparer = null)
        {
            _dictionary = new Dictionary<TKey, TValue>(comparer);
            foreach (var entry in entries)
                _dictionary.Add(entry.Key, entry.Value);
        }

        public TValue this[TKey key] => _dictionary[key];
        public IEnumerable<TKey> Keys => _dictionary.Keys;
        public IEnumerable<TValue> Values => _dictionary.Values;
        public int Count => _dictionary.Count;

        public bool ContainsKey(TKey key)
        {
            return _dictionary.ContainsKey(key);
        }

        public TValue GetValueOrDefault(TKey key)
        {
            return _dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return _dictionary.TryGetValue(key, out value);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
