/*
 * Describes one server in a farm: its address, a fixed role, a status that starts at None, a set
 * of independent flags about SQL and backup setup, and its service instances. Apart from the id,
 * names, role and the service instance collection, every value can be changed after construction,
 * so callers build the object and then set flags and status as they learn them. ToString renders a
 * one-line summary followed by one line per service instance.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using System.Text;

namespace Melretro.Dorvetro.Shared.SPWrappers.Live
{
   [Serializable]
   public sealed class LivePBServer : PBSerializedObject
   {
      private string address;
      private readonly PBServerRole role;
      /// <summary>
      /// Only read back while IsSQLAlwaysOn is true; otherwise PrimaryReplica returns the address
      /// instead.
      /// </summary>
      private string primaryReplica;
      private bool isBackupServiceInstalled;
      private bool isDatabaseServer;
      /// <summary>
      /// Each flag is stored as given; no setter checks one against another, so for example
      /// IsSQLAlwaysOn and IsSQLClusterNode can both be true.
      /// </summary>
      private bool isSQLAlias;
      private bool isSQLAlwaysOn;
      private bool isAlwaysOnNode;
      private bool isSQLClusterNode;
      private bool isVirtualServer;
      private bool isFQDNorIp;
      /// <summary>
      /// Created with the object and never replaced; callers add instances through
      /// ServiceInstances.
      /// </summary>
      private readonly PBSerializedObjectList<LivePBServiceInstance> serviceInstances = new PBSerializedObjectList<LivePBServiceInstance>();
      private Guid farmId;
      private ServerStatus status;
      public ServerStatus Status
      {
         get
         {
            return status;
         }

         set
         {
            status = value;
         }
      }
      public Guid FarmId
      {
         get
         {
            return farmId;
         }

         set
         {
            farmId = value;
         }
      }

      public string Address
      {
         get
         {
            return address;
         }

         set
         {
            address = value;
         }
      }

      /// <summary>
      /// Example: with Address "db01" and PrimaryReplica set to "db02", the getter gives "db02"
      /// while IsSQLAlwaysOn is true and "db01" once it is false; the stored replica is kept either
      /// way.
      /// </summary>
      public string PrimaryReplica
      {
         get
         {
            if (IsSQLAlwaysOn)
            {
               return primaryReplica;
            }
            return address;
         }
         set
         {
            primaryReplica = value;
         }
      }

      public PBServerRole Role
      {
         get { return role; }
      }

      public PBSerializedObjectList<LivePBServiceInstance> ServiceInstances
      {
         get { return serviceInstances; }
      }

      public bool IsBackupServiceInstalled
      {
         get
         {
            return isBackupServiceInstalled;
         }

         set
         {
            isBackupServiceInstalled = value;
         }
      }

      public bool IsDatabaseServer
      {
         get
         {
            return isDatabaseServer;
         }

         set
         {
            isDatabaseServer = value;
         }
      }

      public bool IsSQLAlias
      {
         get
         {
            return isSQLAlias;
         }

         set
         {
            isSQLAlias = value;
         }
      }
      
      public bool IsSQLAlwaysOn
      {
         get
         {
            return isSQLAlwaysOn;
         }

         set
         {
            isSQLAlwaysOn = value;
         }
      }
      
      public bool IsFQDNorIp
      {
         get
         {
            return isFQDNorIp;
         }

         set
         {
            isFQDNorIp = value;
         }
      }

      public bool IsSQLClusterNode
      {
         get
         {
            return isSQLClusterNode;
         }

         set
         {
            isSQLClusterNode = value;
         }
      }

      public bool IsAlwaysOnNode
      {
         get
         {
            return isAlwaysOnNode;
         }

         set
         {
            isAlwaysOnNode = value;
         }
      }
      
      public bool IsVirtualServer
      {
         get
         {
            return isVirtualServer;
         }

         set
         {
            isVirtualServer = value;
         }
      }

      public LivePBServer(Guid id, string name, string displayName, string address, PBServerRole role, Guid farmId) : base(id, name, displayName)
      {
         this.address = address;
         this.role = role;
         this.farmId = farmId;
         // A new server always starts with status None; later changes come only through the Status
         // setter.
         status = ServerStatus.None;
      }

      public override string ToString()
      {
         StringBuilder sb = new StringBuilder();
         // The summary holds the base name, address, role and four flags; the remaining flags,
         // status, farm id and primary replica do not appear.
         sb.AppendFormat("{0}, Address: {1}, Role: {2}, IsBackupServiceInstalled: {3}, IsDatabaseServer: {4}, IsSQLClusterNode: {5}, IsVirtualServer: {6}", base.ToString(), address, role, isBackupServiceInstalled, isDatabaseServer, isSQLClusterNode, isVirtualServer);
         sb.AppendLine();
         sb.AppendLine("Service instances: ");

         foreach (LivePBServiceInstance serviceInstance in serviceInstances)
         {
            // Each instance's ToString already ends in a line break, so AppendLine leaves an empty
            // line after every instance.
            sb.AppendLine(serviceInstance.ToString());
         }

         return sb.ToString();
      }

   }
}
