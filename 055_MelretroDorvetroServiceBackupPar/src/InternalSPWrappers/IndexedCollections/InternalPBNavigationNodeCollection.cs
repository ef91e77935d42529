/*
 * Serializable typed list of InternalPBNavigationNode items; the int constructor only forwards its
 * argument to InternalPBSerializedObjectList.
 */
using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable]
    internal sealed class InternalPBNavigationNodeCollection : InternalPBSerializedObjectList<InternalPBNavigationNode>
    {
        internal InternalPBNavigationNodeCollection() { }

        internal InternalPBNavigationNodeCollection(int count) : base(count) { }
    }
}
