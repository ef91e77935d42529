/*
 * Concrete role assignment built from a member, which goes to the base unchanged.
 */
using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.Live
{
   [Serializable]
   public sealed class LivePBRoleAssignment : PBRoleAssignment
   {
      public LivePBRoleAssignment(PBMember member) : base(member) {}
   }
}
