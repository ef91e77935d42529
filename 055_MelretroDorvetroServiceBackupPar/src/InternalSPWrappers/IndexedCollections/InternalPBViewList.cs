/*
 * Serializable typed list of InternalPBView items, with both constructors forwarding to the base
 * class.
 */
using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable]
    internal sealed class InternalPBViewList : InternalPBSerializedObjectList<InternalPBView>
    {
        internal InternalPBViewList() { }

        internal InternalPBViewList(int count) : base(count) { }
    }
}
