/*
 * Concrete role definition; its id, base permissions value, names, order and role type go straight
 * to the base constructor.
 */
using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.Live
{
   [Serializable]
   public sealed class LivePBRoleDefinition : PBRoleDefinition
   {
      public LivePBRoleDefinition(Int32 id, Int32 basePermissions, string name, string description, Int32 order, PBRoleType roleType)
         : base(id, basePermissions, name, description, order, roleType) { }
   }
}
