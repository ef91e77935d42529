using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
	[Serializable]
	public sealed class InternalPBFeature : InternalPBSerializedObject
	{
		public InternalPBFeature(Guid definitionId, string name)
			: base(definitionId, name)
		{
		}
	}
}
