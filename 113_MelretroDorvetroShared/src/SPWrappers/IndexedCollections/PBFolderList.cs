using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections
{
	[Serializable]
	public sealed class PBFolderList : PBSerializedObjectList<PBFolder>
	{
		public PBFolderList()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PBFolderList"/> class.
		/// </summary>
		/// <param name="count">The count.</param>
		public PBFolderList(int count) : base(count)
		{
		}
	}
}
