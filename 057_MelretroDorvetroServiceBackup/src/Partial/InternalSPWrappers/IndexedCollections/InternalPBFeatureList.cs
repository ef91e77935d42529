/*
 * Serializable list of feature objects. Every lookup and change, including the Guid index, is
 * inherited from the generic serialized object list.
 */
using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal sealed class InternalPBFeatureList
        : InternalPBSerializedObjectList<InternalPBFeature>
    {
        internal InternalPBFeatureList()
        {
        }

        internal InternalPBFeatureList(Int32 count)
            : base(count)
        {
        }
    }
}
