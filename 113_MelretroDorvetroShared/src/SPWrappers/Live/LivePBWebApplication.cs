/*
 * Holds a web application's id, names and web service id together with its site collections, which
 * start empty and are added by callers.
 */
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using System;
using System.Text;

namespace Melretro.Dorvetro.Shared.SPWrappers.Live
{
   [Serializable]
   public sealed class LivePBWebApplication : PBSerializedObject
   {
      private readonly PBSerializedObjectList<LivePBSite> sites = new PBSerializedObjectList<LivePBSite>();
      private readonly Guid webServiceId;

      public PBSerializedObjectList<LivePBSite> Sites
      {
         get { return sites; }
      }

      public Guid WebServiceId
      {
         get
         {
            return webServiceId;
         }
      }

      public LivePBWebApplication(Guid id, Guid webServiceId, string name, string displayName) : base(id, name, displayName)
      {
         this.webServiceId = webServiceId;
      }

      /// <summary>
      /// Gives the base name line, a heading, then each site's text on its own line; a site's own
      /// ToString already ends in an empty line, so the sites come out spaced apart.
      /// </summary>
      public override string ToString()
      {
         StringBuilder sb = new StringBuilder();
         sb.AppendLine(base.ToString());
         sb.AppendLine("Site collections: ");

         foreach (LivePBSite site in sites)
         {
            sb.AppendLine(site.ToString());
         }

         return sb.ToString();
      }
   }
}
