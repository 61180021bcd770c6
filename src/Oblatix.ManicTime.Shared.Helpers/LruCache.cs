/*
 * Holds at most a fixed number of key/value pairs and evicts the least recently used one. A
 * dictionary finds each key's node in a linked list ordered from most recent at the front to least
 * recent at the back. Writes and successful reads move a key to the front. No locking is done.
 */
using System;
using System.Collections.Generic;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public class LruCache<TKey, TValue>
    {
        private readonly int _capacity;
        private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _nodes = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();
        private readonly LinkedList<KeyValuePair<TKey, TValue>> _recentlyUsed = new LinkedList<KeyValuePair<TKey, TValue>>();

        public LruCache(int capacity)
        {
            _capacity = capacity;
        }

        public TValue this[TKey key]
        {
            set
            {
                // Removing first makes a repeated key replace its old entry rather than leave a
                // stale node in the list.
                Remove(key);
                _nodes[key] = _recentlyUsed.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
                // Eviction drops the back of the list. With capacity 2, setting A, setting B,
                // reading A and then setting C evicts B. A capacity of zero or less keeps nothing,
                // because the new entry is itself evicted.
                if (_nodes.Count > _capacity)
                {
                    Remove(_recentlyUsed.Last.Value.Key);
                }
            }
        }

        public void Add(TKey key, TValue value)
        {
            this[key] = value;
        }

        public bool Remove(TKey key)
        {
            if (!_nodes.Remove(key, out var node))
            {
                return false;
            }
            _recentlyUsed.Remove(node);
            return true;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            if (_nodes.TryGetValue(key, out var node))
            {
                _recentlyUsed.Remove(node);
                _recentlyUsed.AddFirst(node);
                value = node.Value.Value;
                return true;
            }
            value = default(TValue);
            return false;
        }

        /// <summary>
        /// On a miss, createValue runs and its result is stored, which may evict another entry.
        /// </summary>
        public TValue Cache(TKey key, Func<TValue> createValue)
        {
            if (!TryGetValue(key, out var value))
            {
                value = createValue();
                this[key] = value;
            }
            return value;
        }
    }
}
