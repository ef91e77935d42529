/*
 * Concrete group type; it passes id, name and description straight to its base.
 */
using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.Live
{
   [Serializable]
   public sealed class LivePBGroup : PBGroup
   {
      public LivePBGroup(Int32 id, string name, string description) : base(id, name, description) {}
   }
}
