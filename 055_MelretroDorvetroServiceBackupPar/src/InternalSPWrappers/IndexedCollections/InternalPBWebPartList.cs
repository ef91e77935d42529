/*
 * Serializable typed list of InternalPBWebPart items that can reorder itself by ZoneIndex.
 */
using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable]
    internal sealed class InternalPBWebPartList : InternalPBSerializedObjectList<InternalPBWebPart>
    {
        internal InternalPBWebPartList() {}

        internal InternalPBWebPartList(int count) : base(count) { }

        internal void SortIntoZoneOrder()
        {
            // Sorts ascending by ZoneIndex, e.g. indexes 2, 0, 1 become 0, 1, 2; any element that
            // is not an InternalPBWebPart throws InvalidCastException.
            List.Sort((x, y) => ((InternalPBWebPart)x).ZoneIndex.CompareTo(((InternalPBWebPart)y).ZoneIndex));
        }
    }
}
