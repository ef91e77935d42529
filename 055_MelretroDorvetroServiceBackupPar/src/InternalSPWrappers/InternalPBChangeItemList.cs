using System;
using System.Collections;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    /// The list item changes of one list in a differential backup, one per item, found by web relative url,
    /// unique id or ordinal id.
    /// </summary>
    [Serializable]
    internal sealed class InternalPBChangeItemList : IEnumerable<InternalPBChangeItem>
    {
        private readonly List<InternalPBChangeItem> items = new List<InternalPBChangeItem>();

        internal InternalPBChangeItem this[string webRelativeUrl]
        {
            get { return items.Find(item => item.WebRelativeUrl == webRelativeUrl); }
        }

        internal InternalPBChangeItem this[Guid uniqueId]
        {
            get { return items.Find(item => item.UniqueId == uniqueId); }
        }

        internal int Count
        {
            get { return items.Count; }
        }

        internal void Add(InternalPBChangeItem item)
        {
            items.Add(item);
        }

        internal bool ContainsKey(string webRelativeUrl)
        {
            return this[webRelativeUrl] != null;
        }

        internal bool ContainsKey(Guid uniqueId)
        {
            return this[uniqueId] != null;
        }

        /// <summary>Removes the changes recorded for the item with this ordinal id.</summary>
        internal void RemoveAt(int ordinalId)
        {
            items.RemoveAll(item => item.OrdinalId == ordinalId);
        }

        internal void RemoveAt(string webRelativeUrl)
        {
            items.RemoveAll(item => item.WebRelativeUrl == webRelativeUrl);
        }

        internal void RemoveAt(Guid uniqueId)
        {
            items.RemoveAll(item => item.UniqueId == uniqueId);
        }

        public IEnumerator<InternalPBChangeItem> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }
}
