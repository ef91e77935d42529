/*
 * Holds InternalPBListItem objects in an indexed base list and mirrors them in a dictionary keyed
 * by OrdinalId, giving lookup by the item's numeric ID. Add, Remove, RemoveAt and Clear each touch
 * both stores. The id index therefore matches the list only when items change through these
 * overrides.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable]
    internal sealed class InternalPBListItemList : InternalPBIndexedList<InternalPBListItem>
    {
        #region Fields

        /// <summary>
        /// Keys are OrdinalId values, which InternalPBItem takes from the server item's ID.
        /// </summary>
        private readonly Dictionary<int, InternalPBListItem> _indexedById;

        #endregion Fields

        #region Properties

        public InternalPBListItem this[int id]
        {
            get { return _indexedById[id]; }
            set { _indexedById[id] = value; }
        }

        #endregion Properties

        #region Methods

        public override void Add(InternalPBListItem item)
        {
            base.Add(item);
            // Throws ArgumentException when an item with the same OrdinalId was already added.
            _indexedById.Add(item.OrdinalId, item);
        }

        public override void Clear()
        {
            base.Clear();
            _indexedById.Clear();
        }

        public bool ContainsKey(int id)
        {
            return _indexedById.ContainsKey(id);
        }

        public override bool Remove(InternalPBListItem item)
        {
            // The key check lets Remove proceed for an item whose id is not indexed; base.Remove
            // alone decides the returned result.
            if (_indexedById.ContainsKey(item.OrdinalId))
            {
                _indexedById.Remove(item.OrdinalId);
            }
            return base.Remove(item);
        }

        public override void RemoveAt(int index)
        {
            // A null slot is left in place, and nothing is removed from either store.
            if (List[index] != null)
            {
                _indexedById.Remove(List[index].OrdinalId);
                base.RemoveAt(index);
            }
        }

        #endregion Methods

        #region Constructors

        internal InternalPBListItemList()
        {
            _indexedById = new Dictionary<int, InternalPBListItem>();
        }

        /// <summary>
        /// Both stores are presized with count as an expected capacity, not as a fixed size.
        /// </summary>
        internal InternalPBListItemList(int count) : base(count)
        {
            _indexedById = new Dictionary<int, InternalPBListItem>(count);
        }

        #endregion Constructors
    }
}
