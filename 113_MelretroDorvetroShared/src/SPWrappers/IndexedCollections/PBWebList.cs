using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections
{
	[Serializable]
	public sealed class PBWebList : PBSerializedObjectList<PBWeb>
	{
		public PBWebList()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PBWebList"/> class.
		/// </summary>
		/// <param name="count">The count.</param>
		public PBWebList(int count) : base(count)
		{
		}
	}
}
