using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections
{
	[Serializable]
	public sealed class PBFileList : PBSerializedObjectList<PBFile>
	{
		public PBFileList()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PBFileList"/> class.
		/// </summary>
		/// <param name="count">The count.</param>
		public PBFileList(int count) : base(count)
		{
		}
	}
}
