/*
 * Serializable public list of list objects. Guid lookup, typed indexing, Add, Remove and Clear are
 * inherited from the generic serialized object list.
 */
using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    public sealed class InternalPBListList
        : InternalPBSerializedObjectList<InternalPBList>
    {
        public InternalPBListList()
        {
        }

        public InternalPBListList(Int32 count)
            : base(count)
        {
        }
    }
}
