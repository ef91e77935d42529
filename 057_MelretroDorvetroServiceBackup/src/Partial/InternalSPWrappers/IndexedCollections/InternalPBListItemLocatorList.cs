using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal sealed class InternalPBListItemLocatorList
        : InternalPBSerializedObjectList<InternalPBListItemLocator>
    {
        private readonly Dictionary<Int32, InternalPBListItemLocator> indexedByOrdinalId;

        public InternalPBListItemLocator this[Int32 id]
        {
            get { return indexedByOrdinalId[id]; }
            set { indexedByOrdinalId[id] = value; }
        }

        public void Add(InternalPBListItemLocator item)
        {
            base.Add(item);
            this.indexedByOrdinalId.Add(item.OrdinalId, item);
        }

        public override void Clear()
        {
            base.Clear();
            this.indexedByOrdinalId.Clear();
        }

        public Boolean ContainsKey(Int32 id)
        {
            return this.indexedByOrdinalId.ContainsKey(id);
        }

        public Boolean Remove(InternalPBListItemLocator item)
        {
            if (this.indexedByOrdinalId.ContainsKey(item.OrdinalId))
            {
                this.indexedByOrdinalId.Remove(item.OrdinalId);
            }
            return base.Remove(item);
        }

        public override void RemoveAt(Int32 index)
        {
            if (base.List[index] != null)
            {
                this.indexedByOrdinalId.Remove(((InternalPBListItemLocator)base.List[index]).OrdinalId);
                base.RemoveAt(index);
            }
        }

        internal InternalPBListItemLocatorList()
        {
            this.indexedByOrdinalId = new Dictionary<Int32, InternalPBListItemLocator>();
        }

        internal InternalPBListItemLocatorList(Int32 count)
            : base(count)
        {
            this.indexedByOrdinalId = new Dictionary<Int32, InternalPBListItemLocator>(count);
        }

    }
}
