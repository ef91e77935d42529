/*
 * Adds a name map to the member list, so a group can be reached by its Id through the base and by
 * its Name here. Add, Clear, Remove and RemoveAt update the name map and pass the item to the
 * base, which updates the Id map and the list.
 */
using System;
using System.Collections.Generic;


namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal sealed class InternalPBGroupList
        : InternalPBMemberList
    {
        private readonly Dictionary<String, InternalPBGroup> indexedByName;

        public InternalPBGroup this[String name]
        {
            get { return indexedByName[name]; }
            // Setting changes only the name map; the list and the Id map are untouched.
            set { indexedByName[name] = value; }
        }

        public void Add(InternalPBGroup item)
        {
            base.Add(item);
            // base.Add is the member list's override, so the group is indexed by Id before its
            // Name is indexed. A duplicate Name then throws ArgumentException.
            this.indexedByName.Add(item.Name, item);
        }

        public override void Clear()
        {
            base.Clear();
            this.indexedByName.Clear();
        }

        public Boolean ContainsKey(String id)
        {
            // The key checked here is a group Name.
            return this.indexedByName.ContainsKey(id);
        }

        public Boolean Remove(InternalPBGroup item)
        {
            if (this.indexedByName.ContainsKey(item.Name))
            {
                this.indexedByName.Remove(item.Name);
            }
            return base.Remove(item);
        }

        public override void RemoveAt(Int32 index)
        {
            if (base.List[index] != null)
            {
                this.indexedByName.Remove(((InternalPBGroup)base.List[index]).Name);
                base.RemoveAt(index);
            }
        }

        internal InternalPBGroupList()
        {
            this.indexedByName = new Dictionary<String, InternalPBGroup>();
        }

        internal InternalPBGroupList(Int32 count)
            : base(count)
        {
            this.indexedByName = new Dictionary<String, InternalPBGroup>(count);
        }
    }
}
