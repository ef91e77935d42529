/*
 * A serializable typed list of PBWebApplication that adds nothing beyond its base class.
 */
using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections
{
	[Serializable]
	public sealed class PBWebApplicationList : PBSerializedObjectList<PBWebApplication>
	{
		public PBWebApplicationList()
		{
		}

		public PBWebApplicationList(int count) : base(count)
		{
		}
	}
}
