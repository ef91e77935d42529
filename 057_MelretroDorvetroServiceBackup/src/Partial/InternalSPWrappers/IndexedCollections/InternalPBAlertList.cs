/*
 * Serializable list of alert objects that adds no members of its own. Guid lookup, typed indexing,
 * Add, Remove and Clear all come from the generic serialized object list.
 */
using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal sealed class InternalPBAlertList
        : InternalPBSerializedObjectList<InternalPBAlert>
    {
        internal InternalPBAlertList()
        {
        }

        internal InternalPBAlertList(Int32 count)
            : base(count)
        {
        }
    }
}
