/*
 * Serializable list of field objects that adds no members. Indexing by Guid, Add, Remove and Clear
 * are those of the generic serialized object list.
 */
using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal sealed class InternalPBFieldList
        : InternalPBSerializedObjectList<InternalPBField>
    {
        internal InternalPBFieldList()
        {
        }

        internal InternalPBFieldList(Int32 count)
            : base(count)
        {
        }
    }
}
