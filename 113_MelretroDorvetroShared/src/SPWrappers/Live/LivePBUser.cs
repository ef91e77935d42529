/*
 * Concrete user; id, login name, name, sid and the two flags go straight to the base.
 */
using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.Live
{
   [Serializable]
   public sealed class LivePBUser : PBUser
   {
      public LivePBUser(Int32 id, string loginName, string name, string sid, bool isSiteAdmin, bool isDomainGroup)
         : base(id, loginName, name, sid, isSiteAdmin, isDomainGroup) { }
   }
}
