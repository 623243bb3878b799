using System;
using System.Collections.Generic;

namespace Oblatix.CyveTor.Shared
{
    /// <summary>
    /// Keeps at most capacity entries, dropping the least recently used one first; with
    /// maxTimeSpan, an entry older than that counts as missing.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int _capacity;
        private readonly TimeSpan? _maxTimeSpan;
        private readonly Dictionary<TKey, LinkedListNode<Entry>> _nodes = new Dictionary<TKey, LinkedListNode<Entry>>();
        private readonly LinkedList<Entry> _order = new LinkedList<Entry>();

        public LruCache(int capacity, TimeSpan? maxTimeSpan = null)
        {
            if (capacity <= 0)
                throw new ArgumentOutOfRangeException(nameof(capacity));
            _capacity = capacity;
            _maxTimeSpan = maxTimeSpan;
        }

        public TValue this[TKey key]
        {
            set => Add(key, value);
        }

        /// <summary>
        /// Adds or replaces the entry.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            lock (_nodes)
            {
                if (_nodes.TryGetValue(key, out var existing))
                {
                    _order.Remove(existing);
                    _nodes.Remove(key);
                }
                var node = _order.AddFirst(new Entry(key, value, DateTime.UtcNow));
                _nodes.Add(key, node);
                if (_nodes.Count > _capacity)
                {
                    _nodes.Remove(_order.Last.Value.Key);
                    _order.RemoveLast();
                }
            }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (_nodes)
            {
                if (_nodes.TryGetValue(key, out var node))
                {
                    if (_maxTimeSpan == null || DateTime.UtcNow - node.Value.AddedUtcTime <= _maxTimeSpan.Value)
                    {
                        _order.Remove(node);
                        _order.AddFirst(node);
                        value = node.Value.Value;
                        return true;
                    }
                    _order.Remove(node);
                    _nodes.Remove(key);
                }
                value = default(TValue);
                return false;
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            return TryGetValue(key, out var value) ? value : default(TValue);
        }

        public void Clear()
        {
            lock (_nodes)
            {
                _nodes.Clear();
                _order.Clear();
            }
        }

        private class Entry
        {
            public Entry(TKey key, TValue value, DateTime addedUtcTime)
            {
                Key = key;
                Value = value;
                AddedUtcTime = addedUtcTime;
            }

            public TKey Key { get; }
            public TValue Value { get; }
            public DateTime AddedUtcTime { get; }
        }
    }
}
