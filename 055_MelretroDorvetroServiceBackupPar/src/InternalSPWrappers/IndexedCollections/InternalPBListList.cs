/*
 * Serializable typed list of InternalPBList items; all list behaviour is inherited, and the int
 * constructor forwards its argument to the base.
 */
using System;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable]
    internal sealed class InternalPBListList : InternalPBSerializedObjectList<InternalPBList>
    {
        internal InternalPBListList() { }

        internal InternalPBListList(int count) : base(count) { }
    }
}
