/*
 * Extends the folder base type with a collection of child folders of the same type, so folders can
 * be nested into a tree; the collection starts empty and callers add to it.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Shared.SPWrappers.Live
{
   [Serializable]
   public sealed class LivePBFolder : PBFolder
   {
      private readonly PBSerializedObjectList<LivePBFolder> subFolders = new PBSerializedObjectList<LivePBFolder>();

      public PBSerializedObjectList<LivePBFolder> SubFolders { get { return subFolders; } }

      public LivePBFolder(Guid uniqueId, Guid parentWeb, Guid parentList, Guid? parentFolder, Guid containingDocumentLibrary, string name, string webRelativeUrl)
         : base(uniqueId, parentWeb, parentList, parentFolder, containingDocumentLibrary, name, webRelativeUrl) { }
   }
}
