using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections
{
	[Serializable]
	public sealed class PBSiteList : PBSerializedObjectList<PBSite>
	{
		public PBSiteList()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PBSiteList"/> class.
		/// </summary>
		/// <param name="count">The count.</param>
		public PBSiteList(int count) : base(count)
		{
		}
	}
}
