/*
 * Serializable collection of navigation nodes that can be constructed only inside the assembly.
 * All indexing and updates come from the generic serialized object list.
 */
using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    public sealed class InternalPBNavigationNodeCollection
        : InternalPBSerializedObjectList<InternalPBNavigationNode>
    {
        internal InternalPBNavigationNodeCollection()
        {
        }

        internal InternalPBNavigationNodeCollection(Int32 count)
            : base(count)
        {
        }
    }
}
