/*
 * Wraps a Dictionary so that every member runs under a lock on that inner dictionary, letting
 * several threads read and write it. Members that return collections (Container, Values) hand back
 * copies built while the lock is held, so callers can enumerate them without the lock and without
 * seeing later changes. Each call takes the lock on its own, so a caller's check-then-act across
 * two calls, such as ContainsKey followed by Add, is not atomic.
 */
using System.Collections.Generic;
using System.Linq;

namespace Melretro.Dorvetro.Shared.Helpers
{
    public class ConcurrentDictionary<K, V>
    {
        /// <summary>
        /// The inner dictionary is also the lock object for every member; it is never exposed, so
        /// outside code cannot take this lock.
        /// </summary>
        readonly Dictionary<K, V> _InternalContainer;

        public ConcurrentDictionary()
        {
            _InternalContainer = new Dictionary<K, V>();
        }

        /// <summary>
        /// The comparer sets key equality; with StringComparer.OrdinalIgnoreCase, for example, "A"
        /// and "a" are the same key.
        /// </summary>
        public ConcurrentDictionary(IEqualityComparer<K> comparer)
        {
            _InternalContainer = new Dictionary<K, V>(comparer);
        }

        public int Count
        {
            get
            {
                lock (_InternalContainer)
                {
                    return _InternalContainer.Count;
                }
            }
        }

        public IDictionary<K, V> Container
        {
            get
            {
                lock (_InternalContainer)
                {
                    // The copy is made with Dictionary's default key comparer, not any comparer
                    // passed to the constructor, and later changes to either dictionary do not
                    // affect the other.
                    return new Dictionary<K, V>(_InternalContainer);
                }
            }
        }


        public bool TryGetValue(K key, out V value)
        {
            lock (_InternalContainer)
            {
                return _InternalContainer.TryGetValue(key, out value);
            }
        }

        public bool ContainsKey(K key)
        {
            lock(_InternalContainer)
            {
                return _InternalContainer.ContainsKey(key);
            }
        }

        public bool Any()
        {
            lock (_InternalContainer)
            {
                return _InternalContainer.Any();
            }
        }

        public IEnumerable<V> Values
        {
            get
            {
                lock(_InternalContainer)
                {
                    // ToList takes the snapshot inside the lock; returning the live Values
                    // collection would let callers enumerate it while another thread changes it.
                    return _InternalContainer.Values.ToList();
                }
            }
        }
        public void Clear()
        {
            lock (_InternalContainer)
            {
                _InternalContainer.Clear();
            }
        }

        public void Add(K key, V value)
        {
            lock (_InternalContainer)
            {
                // A duplicate key makes Dictionary.Add throw ArgumentException; use the indexer
                // setter to add or replace.
                _InternalContainer.Add(key, value);
            }
        }

        public void Remove(K key)
        {
            lock (_InternalContainer)
            {
                // Removing a key that is not present does nothing and reports nothing.
                _InternalContainer.Remove(key);
            }
        }

        public V this[K key]
        {
            get
            {
                lock (_InternalContainer)
                {
                    // A missing key throws KeyNotFoundException; TryGetValue is the non-throwing
                    // form.
                    return _InternalContainer[key];
                }
            }
            set
            {
                lock (_InternalContainer)
                {
                    _InternalContainer[key] = value;
                }
            }
        }
    }
}
