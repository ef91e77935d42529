/*
 * Holds the settings a partial backup or restore operation adds to the base config: the
 * operation's backup set GUID, and a backup set directory fixed at construction.
 * BackupSetDirectoryIsNetwork stays false until a caller sets it.
 */
using System.IO;
using Melretro.Dorvetro.Service.Backup.Operations;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
  public abstract class InternalPartialOperationConfig : InternalOperationConfig
  {
    private readonly string backupSetDirectory;
    internal string BackupSetDirectory
    {
      get
      {
        return backupSetDirectory;
      }
    }

    internal bool BackupSetDirectoryIsNetwork { get; set; }
    
    protected InternalPartialOperationConfig(PartialOperationConfig operationConfig) : base(operationConfig)
    {
      OperationBackupSetGuid = operationConfig.OperationBackupSetGuid;

		// The directory comes from the request GUID, not the operation GUID set above; root
		// D:\Sets with GUID g gives D:\Sets\g.
		backupSetDirectory = Path.Combine(operationConfig.RequestBackupSetRoot, operationConfig.RequestBackupSetGuid.ToString());
    }
  }
}
