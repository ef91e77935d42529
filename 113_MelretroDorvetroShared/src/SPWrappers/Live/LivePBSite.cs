/*
 * Concrete site collection that adds a root web, null until a caller sets it, and a collection of
 * webs that starts empty and is filled by callers.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Shared.SPWrappers.Live
{
   [Serializable]
   public class LivePBSite : PBSite
   {
      private readonly PBSerializedObjectList<LivePBWeb> allWebs = new PBSerializedObjectList<LivePBWeb>();

      public LivePBWeb RootWeb { get; set; }
      public PBSerializedObjectList<LivePBWeb> AllWebs { get { return allWebs; } }

      public LivePBSite(Guid id, Guid webApplicationId, string webApplicationName, string url) : base(id, webApplicationId, webApplicationName, url)
      {
      }
   }
}
