/*
 * Pairs a database's id and names with the server object and farm id given to its constructor;
 * neither can be changed afterwards, as the class has no setters for them.
 */
using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.Live
{
   [Serializable]
   public sealed class LivePBDatabase : PBSerializedObject
   {
      private readonly LivePBServer server;
      private Guid farmId;

      public LivePBServer Server
      {
         get { return server; }
      }

      public Guid FarmId
      {
         get { return farmId; }
      }

      public LivePBDatabase(Guid id, string name, string displayName, LivePBServer server, Guid farmId) : base(id, name, displayName)
      {
         this.server = server;
         this.farmId = farmId;
      }
   }
}
