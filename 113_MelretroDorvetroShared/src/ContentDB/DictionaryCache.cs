/*
 * Wraps a dictionary behind a lock and lets a retain policy limit its size. Each Add stores the
 * value if its key is new, then asks the policy which key to drop and removes that key. Clear
 * empties both the dictionary and the policy's tracking, so the two stay in step.
 */
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.ContentDB
{
    public class DictionaryCache<K, V>
    {
        private readonly IDictionary<K, V> _collection;
        private readonly IRetainPolicy<K, IDictionary<K, V>> _policy;

        public DictionaryCache(IRetainPolicy<K, IDictionary<K, V>> policy)
        {
            _collection = new Dictionary<K, V>();
            _policy = policy;
        }

        public bool TryGetValue(K key, out V value)
        {
            lock (_collection)
            {
                return _collection.TryGetValue(key, out value);
            }
        }

        public void Add(K key, V value)
        {
            lock (_collection)
            {
                // An existing key keeps its first value. A duplicate Add only refreshes that key's
                // position in the policy.
                if (!_collection.ContainsKey(key))
                    _collection.Add(key, value);
            }

            // The policy is consulted after the lock is released. A Guid.Empty answer finds no
            // entry unless that key was itself stored.
            var keyToBeRemoved = _policy.Apply(key, _collection);
            RemoveByKey(keyToBeRemoved);
        }

        public IList<V> Values
        {
            get
            {
                lock (_collection)
                {
                    // Returns a copy, so callers can enumerate it without holding the lock.
                    var result = new List<V>();
                    result.AddRange(_collection.Values);
                    return result;
                }
            }
        }

        /// <summary>
        /// Clear the cache
        /// </summary>
        public void Clear()
        {
            lock (_collection)
            {
                _collection.Clear();
            }

            _policy.Reset();
        }

        private bool RemoveByKey(K key)
        {
            // Null keys are skipped because Dictionary.Remove throws on null. Value-type keys
            // never take this branch.
            if (key == null)
                return false;

            lock (_collection)
            {
                return _collection.Remove(key);
            }
        }
    }
}
