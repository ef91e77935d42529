using System;
using System.Collections.Generic;
using System.IO;
using Melretro.Dorvetro.Service.Backup.Helpers;
using Melretro.Dorvetro.Service.Helpers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.IO;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.SPWrappers.Snapshot;
using Microsoft.SharePoint;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
  public abstract class PartialEngineBase
  {
    private readonly List<string> operationMessages = new List<string>();
    internal IList<string> OperationMessages
    {
      get
      {
        return operationMessages;
      }
    }

    /// <summary>
    /// Directory of the backup set
    /// The backupset directory is what gets transferred by external agents/programs to their final destination, which could be another node in the cluster, tape media, a different disk, or some combination of these.
    /// </summary>
    public string BackupSetDirectory { get; set; }

    public bool BackupSetDirectoryIsNetwork { get; set; }

    public int BytesPerSector { get; set; }

    public PartialEngineBase(string backupSetDirectory)
    {
      BackupSetDirectory = backupSetDirectory;
      CreateBackupSetDirectory(backupSetDirectory);

      BackupSetDirectoryIsNetwork = FileIOHelper.IsNetworkFile(BackupSetDirectory);

      var bytesPerSector = 0;
      FileIOHelper.GetVolumeDetails(Path.GetPathRoot(BackupSetDirectory), out bytesPerSector);
      BytesPerSector = bytesPerSector;
    }

    protected PartialEngineBase(PartialOperation operation)
    {
      
    }

    /// <summary>
    /// Create the root backup set directory in which we will do the backup.
    ///   The external agent does not create this directory. Furthermore, this directory must NOT pre-exist.
    /// </summary>
	  private void CreateBackupSetDirectory(string backupSetDirectory)
    {
      try
      {
        if (Directory.Exists(backupSetDirectory))
        {
          throw new PBException(string.Format("Destination directory {0} already exists.  Skipping conversion.", backupSetDirectory));
        }

        Directory.CreateDirectory(backupSetDirectory);
      }
      catch (PBException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new PBException(string.Format(Service.Helpers.BackupServiceResources.Exception_CouldNotCreateBackupSetDirectory, backupSetDirectory, Directory.GetParent(backupSetDirectory).FullName), e);
      }
    }
  }
}
