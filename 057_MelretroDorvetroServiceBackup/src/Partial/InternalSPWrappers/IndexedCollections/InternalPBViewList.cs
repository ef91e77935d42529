/*
 * Serializable public list of view objects. All lookups and updates come from the generic
 * serialized object list.
 */
using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    public sealed class InternalPBViewList
        : InternalPBSerializedObjectList<InternalPBView>
    {
        internal InternalPBViewList()
        {
        }

        internal InternalPBViewList(Int32 count)
            : base(count)
        {
        }
    }
}
