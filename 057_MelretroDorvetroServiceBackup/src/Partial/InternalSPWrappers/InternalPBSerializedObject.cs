/*
 * Abstract base for the internal backup wrappers. Its shorter constructors chain down, passing
 * null for the name or display name that is left out.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
	[Serializable]
    internal abstract class InternalPBSerializedObject : PBSerializedObject
    {
        protected InternalPBSerializedObject(Guid id) : this(id, null, null)
        { }

		protected InternalPBSerializedObject(Guid id, string name) : this(id, name, null)
        { }

        protected InternalPBSerializedObject(Guid id, string name, string displayName) : base(id, name, displayName)
        { }
    }
}
