/*
 * Base for site collections: the URL is stored as the name, so Url reads back Name and the display
 * name stays null; the web application id and name are fixed at construction.
 */
using System;
using System.Text;

namespace Melretro.Dorvetro.Shared.SPWrappers
{
   [Serializable]
   public abstract class PBSite : PBSerializedObject
   {
      private readonly Guid webApplicationId;
      private readonly string webApplicationName;

      public Guid WebApplicationId { get { return webApplicationId; } }
      public string WebApplicationName { get { return webApplicationName; } }
      public string Url { get { return Name; } }

      protected PBSite(Guid id, Guid webApplicationId, string webApplicationName, string url)
         : base(id, url)
      {
         this.webApplicationId = webApplicationId;
         this.webApplicationName = webApplicationName;
      }

      /// <summary>
      /// Gives the base "Name: ..." line followed by one empty line.
      /// </summary>
      public override string ToString()
      {
         StringBuilder sb = new StringBuilder();
         sb.AppendLine(base.ToString());
         sb.AppendLine();

         return sb.ToString();
      }
   }
}
