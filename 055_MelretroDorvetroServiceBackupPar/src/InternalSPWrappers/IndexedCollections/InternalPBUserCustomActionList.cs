/*
 * Serializable typed list of InternalPBUserCustomAction items; every member is inherited, and the
 * int constructor forwards to the base.
 */
using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable]
    internal sealed class InternalPBUserCustomActionList : InternalPBSerializedObjectList<InternalPBUserCustomAction>
    {
        internal InternalPBUserCustomActionList() {}

        internal InternalPBUserCustomActionList(int count) : base(count) { }
    }
}
