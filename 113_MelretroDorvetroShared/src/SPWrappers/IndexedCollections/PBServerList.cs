/*
 * A serializable typed list of PBServer that adds nothing beyond its base class.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers;

namespace Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections
{
	[Serializable]
	public sealed class PBServerList : PBSerializedObjectList<PBServer>
	{
		public PBServerList()
		{
		}

		public PBServerList(int count) : base(count)
		{
		}
	}
}
