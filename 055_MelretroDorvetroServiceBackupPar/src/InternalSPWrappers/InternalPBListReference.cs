/*
 * Wraps a list's GUID and title in a serializable object by handing both to the PBSerializedObject
 * base constructor.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    internal class InternalPBListReference : PBSerializedObject
    {
        internal InternalPBListReference(Guid listGuid, string listTitle)
            : base(listGuid, listTitle) { }
    }
}
