/*
 * Abstract base for the group and user lists that keeps each member both in the indexed list and
 * in a dictionary keyed by Id. Add, Remove, RemoveAt and Clear override the base members, so the
 * Id map stays in step even when the list is used through a base reference.
 */
using System;
using System.Collections.Generic;


namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal abstract class InternalPBMemberList
        : InternalPBIndexedList<InternalPBMember>
    {
        private readonly Dictionary<Int32, InternalPBMember> indexedById;

        public InternalPBMember this[Int32 id]
        {
            get { return indexedById[id]; }
            // Setting changes only the Id map, not the list.
            set { indexedById[id] = value; }
        }

        public override void Add(InternalPBMember item)
        {
            base.Add(item);
            // A repeated Id makes Dictionary.Add throw ArgumentException.
            this.indexedById.Add(item.Id, item);
        }

        public override void Clear()
        {
            base.Clear();
            this.indexedById.Clear();
        }

        public Boolean ContainsKey(Int32 id)
        {
            return this.indexedById.ContainsKey(id);
        }

        public override Boolean Remove(InternalPBMember item)
        {
            if (this.indexedById.ContainsKey(item.Id))
            {
                this.indexedById.Remove(item.Id);
            }
            return base.Remove(item);
        }

        public override void RemoveAt(Int32 index)
        {
            // A null slot is skipped, so nothing is removed at that index.
            if (base.List[index] != null)
            {
                this.indexedById.Remove(base.List[index].Id);
                base.RemoveAt(index);
            }
        }

        internal InternalPBMemberList()
        {
            this.indexedById = new Dictionary<Int32, InternalPBMember>();
        }

        internal InternalPBMemberList(Int32 count)
            : base(count)
        {
            this.indexedById = new Dictionary<Int32, InternalPBMember>(count);
        }
    }
}
