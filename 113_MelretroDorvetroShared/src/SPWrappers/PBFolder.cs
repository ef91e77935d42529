/*
 * Base for folders: it records where a folder sits, by the ids of its web, list, parent folder and
 * document library, plus its web-relative URL, all fixed at construction. The parent folder id is
 * nullable and a null value is kept as given. The constructor also flags a folder as the special
 * Lists folder by its name.
 */
using System;

namespace Melretro.Dorvetro.Shared.SPWrappers
{
   [Serializable]
   public abstract class PBFolder : PBSerializedObject
   {
      private readonly Guid containingDocumentLibrary;
      private readonly Guid? parentFolder;
      private readonly Guid parentList;
      private readonly Guid parentWeb;
      private readonly string webRelativeUrl;
      private readonly bool isSpecialListsFolder;

      public Guid ContainingDocumentLibrary
      {
         get { return containingDocumentLibrary; }
      }

      public Guid? ParentFolder
      {
         get { return parentFolder; }
      }

      public Guid ParentList
      {
         get { return parentList; }
      }

      public Guid ParentWeb
      {
         get { return parentWeb; }
      }

      public string WebRelativeUrl
      {
         get { return webRelativeUrl; }
      }

      public bool IsSpecialListsFolder
      {
         get { return isSpecialListsFolder; }
      }

      protected PBFolder(Guid uniqueId, Guid parentWeb, Guid parentList, Guid? parentFolder, Guid containingDocumentLibrary, string name, string webRelativeUrl)
         : base(uniqueId, name)
      {
         this.parentWeb = parentWeb;
         this.parentList = parentList;
         this.containingDocumentLibrary = containingDocumentLibrary;
         this.parentFolder = parentFolder;
         this.webRelativeUrl = webRelativeUrl;

         // Name is read after the base constructor has stored it; the match is exact and
         // case-sensitive, so "Lists" sets the flag while "lists" or "Lists2" leave it false.
         if (!String.IsNullOrEmpty(Name) && (Name.Equals("Lists")))
         {
            this.isSpecialListsFolder = true;
         }
      }
   }
}
