/*
 * Indexes field links twice: the generic base keeps them by Guid, and this class adds a dictionary
 * keyed by Name. Add, Clear, Remove and RemoveAt each update the name map and pass the call to the
 * base, which updates the Guid map and the list, so one call keeps all three in step.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal sealed class InternalPBFieldLinkList
        : InternalPBSerializedObjectList<InternalPBFieldLink>
    {
        private readonly Dictionary<String, InternalPBFieldLink> indexedByName;

        public InternalPBFieldLink this[String name]
        {
            get { return indexedByName[name]; }
        }

        /// <summary>
        /// Has the same signature as the base Add(T) and hides it. base.Add indexes the item by
        /// Guid first, and then a duplicate Name throws ArgumentException.
        /// </summary>
        public void Add(InternalPBFieldLink item)
        {
            base.Add(item);
            this.indexedByName.Add(item.Name, item);
        }

        public override void Clear()
        {
            base.Clear();
            this.indexedByName.Clear();
        }

        public Boolean ContainsKey(String name)
        {
            return this.indexedByName.ContainsKey(name);
        }

        public Boolean Remove(InternalPBFieldLink item)
        {
            if (this.indexedByName.ContainsKey(item.Name))
            {
                this.indexedByName.Remove(item.Name);
            }
            // The name entry is dropped before the base removes the item from the Guid map and the
            // list.
            return base.Remove(item);
        }

        public override void RemoveAt(Int32 index)
        {
            // An empty slot is skipped entirely, and the list is left unchanged.
            if (base.List[index] != null)
            {
                this.indexedByName.Remove(base.List[index].Name);
                base.RemoveAt(index);
            }
        }

        internal InternalPBFieldLinkList()
        {
            this.indexedByName = new Dictionary<String, InternalPBFieldLink>();
        }

        internal InternalPBFieldLinkList(Int32 capacity)
            : base(capacity)
        {
            this.indexedByName = new Dictionary<String, InternalPBFieldLink>(capacity);
        }
    }
}
