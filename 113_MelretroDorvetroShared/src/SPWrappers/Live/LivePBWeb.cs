/*
 * Concrete web that adds the id and name of its web application plus a root folder, child webs and
 * lists, so webs can be nested into a tree with their lists under them. Web application id and
 * name are fixed at construction, the two collections start empty and are filled by callers, and
 * RootFolder stays null until assigned.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Shared.SPWrappers.Live
{
   [Serializable]
   public sealed class LivePBWeb : PBWeb
   {
      private readonly Guid webApplicationId;
      private readonly string webApplicationName;
      private readonly PBSerializedObjectList<LivePBWeb> webs = new PBSerializedObjectList<LivePBWeb>();
      private readonly PBSerializedObjectList<LivePBList> lists = new PBSerializedObjectList<LivePBList>();

      public LivePBFolder RootFolder { get; set; }
      public Guid WebApplicationId { get { return webApplicationId; } }
      public string WebApplicationName { get { return webApplicationName; } }
      public PBSerializedObjectList<LivePBWeb> Webs { get { return webs; } }
      public PBSerializedObjectList<LivePBList> Lists { get { return lists; } }

      public LivePBWeb(Guid id, Guid? parentWeb, Guid siteId, Guid webApplicationId, string webApplicationName, string name, 
         string title, string absoluteUrl, string serverRelativeUrl, bool isRootWeb, bool hasUniqueRoleDefinitions, bool hasUniqueRoleAssignments)
         : base(id, parentWeb, siteId, name, title, absoluteUrl, serverRelativeUrl, isRootWeb, hasUniqueRoleDefinitions, hasUniqueRoleAssignments)
      {
         this.webApplicationId = webApplicationId;
         this.webApplicationName = webApplicationName;
      }
   }
}
