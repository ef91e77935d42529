using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections
{
	[Serializable]
	public sealed class PBListList : PBSerializedObjectList<PBList>
	{
		public PBListList()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PBListList"/> class.
		/// </summary>
		/// <param name="count">The count.</param>
		public PBListList(int count) : base(count)
		{
		}
	}
}
