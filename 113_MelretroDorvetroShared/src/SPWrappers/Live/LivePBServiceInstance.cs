/*
 * Describes a service instance by id, names, type names and status, all fixed at construction. A
 * second constructor takes the status as text and turns it into the enum, so callers can pass the
 * name they read. ToString shows name, status and type name and ends with a line break.
 */
using System;
using System.Text;

namespace Melretro.Dorvetro.Shared.SPWrappers.Live
{
   [Serializable]
   public sealed class LivePBServiceInstance : PBSerializedObject
   {
      private readonly PBObjectStatus status;
      private readonly string typeName;
      private readonly string nonLocalizedObjectTypeName;

      public string TypeName
      {
         get { return typeName; }
      }

      public PBObjectStatus Status
      {
         get { return status; }
      }

      public string NonLocalizedObjectTypeName
      {
         get { return nonLocalizedObjectTypeName; }
      }

      /// <summary>
      /// Also reached from the string constructor: a status text equal to a member name gives that
      /// member, while null or a name matching no member gives Unknown.
      /// </summary>
      public LivePBServiceInstance(Guid id, string name, string displayName, string typeName, PBObjectStatus status, string nonLocalizedObjectTypeName) : base(id, name, displayName)
      {
         this.typeName = typeName;
         this.status = status;
         this.nonLocalizedObjectTypeName = nonLocalizedObjectTypeName;
      }

      /// <summary>With the status by its SharePoint name; a name not known here gives Unknown.</summary>
      public LivePBServiceInstance(Guid id, string name, string displayName, string typeName, string status, string nonLocalizedObjectTypeName)
         : this(id, name, displayName, typeName, Enum.TryParse(status, out PBObjectStatus known) ? known : PBObjectStatus.Unknown, nonLocalizedObjectTypeName)
      {
      }

      public override string ToString()
      {
         StringBuilder sb = new StringBuilder();
         sb.AppendFormat("{0}, Status: {1}, Type name: {2}", base.ToString(), status, typeName);
         sb.AppendLine();
         return sb.ToString();
      }
   }
}
