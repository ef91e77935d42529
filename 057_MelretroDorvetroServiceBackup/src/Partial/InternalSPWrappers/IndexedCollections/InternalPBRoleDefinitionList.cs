/*
 * Keeps role definitions in the indexed list base and in a dictionary keyed by Id. Clear and
 * RemoveAt override the base, but Add and Remove hide it, so the Id map follows those two only
 * when they are called through this type.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal sealed class InternalPBRoleDefinitionList
        : InternalPBIndexedList<InternalPBRoleDefinition>
    {
        private readonly Dictionary<Int32, InternalPBRoleDefinition> indexedById;

        public InternalPBRoleDefinition this[Int32 id]
        {
            // Read-only; throws KeyNotFoundException for an Id that was never added.
            get { return indexedById[id]; }
        }

        public void Add(InternalPBRoleDefinition item)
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

        public Boolean Remove(InternalPBRoleDefinition item)
        {
            if (this.indexedById.ContainsKey(item.Id))
            {
                this.indexedById.Remove(item.Id);
            }
            return base.Remove(item);
        }

        public override void RemoveAt(Int32 index)
        {
            // An empty slot is skipped, and the list stays unchanged.
            if (base.List[index] != null)
            {
                this.indexedById.Remove(base.List[index].Id);
                base.RemoveAt(index);
            }
        }

        internal InternalPBRoleDefinitionList()
        {
            this.indexedById = new Dictionary<Int32, InternalPBRoleDefinition>();
        }

        internal InternalPBRoleDefinitionList(Int32 count)
            : base(count)
        {
            this.indexedById = new Dictionary<Int32, InternalPBRoleDefinition>(count);
        }
    }
}
