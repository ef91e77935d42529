/*
 * Tracks the order in which content-tree keys were last applied. Once more keys are held than the
 * configured size, it names the oldest one for eviction. Reset empties the tracking.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.ContentDB
{
    /// <summary>
    /// An implement of <see cref="IRetainPolicy{K,T}"/> specific for <see cref="SpContentTree"/> retention policies
    /// </summary>
    public class ContentRetainPolicy : IRetainPolicy<Guid, IDictionary<Guid, SpContentTree>> 
    {
        private readonly int _cacheSize;
        private readonly IList<Guid> _retainedGuids;

        public ContentRetainPolicy(int cacheSize)
        {
            _cacheSize = cacheSize;
            _retainedGuids = new List<Guid>();
        }

        public Guid Apply(Guid newValue, IDictionary<Guid, SpContentTree> collection)
        {
            lock (_retainedGuids)
            {
                // Removing the key before adding it moves a repeated key to the end, so it counts
                // as the most recent. For example, with size 2 and order A,B, applying A gives
                // B,A.
                _retainedGuids.Remove(newValue);
                _retainedGuids.Add(newValue);

                // Only one key is dropped per call. With size 0, each new key is returned for
                // eviction at once.
                if (_retainedGuids.Count > _cacheSize)
                {
                    var elementToBeRemovedKey = _retainedGuids[0];
                    _retainedGuids.RemoveAt(0);

                    return elementToBeRemovedKey;
                }
            }

            // Guid.Empty means there is nothing to remove.
            return Guid.Empty;
        }

        public void Reset()
        {
            lock (_retainedGuids)
            {
                _retainedGuids.Clear();
            }
        }
    }
}
