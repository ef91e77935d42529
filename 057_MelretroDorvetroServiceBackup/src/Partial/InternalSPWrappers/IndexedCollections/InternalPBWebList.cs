/*
 * Serializable list of web objects. Guid lookup and the Add, Remove and Clear bookkeeping are
 * inherited from the generic serialized object list.
 */
using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal sealed class InternalPBWebList
        : InternalPBSerializedObjectList<InternalPBWeb>
    {
        internal InternalPBWebList()
        {
        }

        internal InternalPBWebList(Int32 count)
            : base(count)
        {
        }
    }
}
