using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
	[Serializable]
	internal sealed class InternalPBFeature : InternalPBSerializedObject
	{
		public InternalPBFeature(Guid definitionId, string name)
			: base(definitionId, name)
		{
		}
	}
}
