/*
 * Records a user solution's ID and name for backup, logging both at verbose level when created.
 */
namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
  using System;
  using Melretro.Dorvetro.Shared;

  [Serializable]
  internal sealed class InternalPBUserSolution : InternalPBSerializedObject
  {
    internal InternalPBUserSolution( Guid id, string name ) :
      base( id, name )
    {
      Logger.Instance.Verbose( string.Format( @"Backup: User solution {0} ({1})", name, id ) );
    }
  }
}
