using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections
{
	[Serializable]
	public sealed class PBListItemList : PBSerializedObjectList<PBListItem>
	{
		public PBListItemList()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PBListItemList"/> class.
		/// </summary>
		/// <param name="count">The count.</param>
		public PBListItemList(int count) : base(count)
		{
		}
	}
}
