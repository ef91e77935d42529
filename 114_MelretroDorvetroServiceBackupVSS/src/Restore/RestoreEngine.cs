using System;
using System.IO;
using Melretro.IO;
using Melretro.IO.File;
using Melretro.IO.Compression;
using Melretro.Dorvetro.Service.Backup.VSS.Backup;
using Melretro.Dorvetro.Service.Backup.VSS.File;
using Melretro.Dorvetro.Service.Backup.VSS.Helpers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Service.Backup.VSS.Restore
{
    internal abstract class RestoreEngine : VssEngineBase
    {
        private readonly InternalVssRestoreOperationConfig restoreConfig;

        internal abstract void Restore();

        protected InternalVssRestoreOperationConfig RestoreConfig
        {
            get { return restoreConfig; }
        }

        public bool InvalidEncryptionKey { get; protected set; }

        /// <summary>An encryption-key failure is recorded as an error and marks the restore; any other failure is a warning.</summary>
        protected void ReportComponentCopyFailure(int code, string message, Exception e)
        {
            bool isKeyError = e is EncryptionKeyException;
            InvalidEncryptionKey |= isKeyError;
            OperationMessages.Add(new OperationMessage(code, message, isKeyError ? OperationMessageLevel.Error : OperationMessageLevel.Warning));
            if (isKeyError)
                Logger.Instance.Error(message, e);
            else
                Logger.Instance.Warn(message, e);
        }

        internal RestoreEngine(VssRestoreOperation operation)
            : base(operation)
        {
            restoreConfig = (InternalVssRestoreOperationConfig)operation.OperationConfig;
            SharedHelper.OpenBackupSetDirectory(StorageSession, restoreConfig);
            BackupSetMetadata = VssBackupSetHelper.GetVssBackupSetMetadata(StorageSession, restoreConfig.BackupServerName, restoreConfig, restoreConfig.RequestBackupSetGuid, restoreConfig.IsDependentOperation, restoreConfig.BackupType);
            if (restoreConfig.BackupType == VssBackupType.DifferentialBackup)
            {
                GetLastFullBackupSetMetadata(); //for differentials we need full backup set, so we restore from one backup set into multiple destination folders
            }
            InitializeCopyEngine(CompressorMode.Decompress, BackupSetMetadata.CompressionLevel, 1, BackupSetMetadata.EncryptionType, restoreConfig.PrivateKey, BackupSetMetadata.FileCopierBufferSize);
        }

        protected void RecursiveCopyFilesForComponent(string sourceFilePath, string componentRestorePath)
        {
            //create restore path if necessary
            if (!Directory.Exists(componentRestorePath))
            {
                Directory.CreateDirectory(componentRestorePath);
            }
                //if restoring into an existing path, clean the directory
            else if (restoreConfig.BackupType == VssBackupType.FullBackup ||
                     restoreConfig.BackupType == VssBackupType.DorveTro)
            {
                DirectoryInfo pathInfo = new DirectoryInfo(componentRestorePath);
                foreach (FileInfo oldFile in pathInfo.GetFiles())
                {
                    try
                    {
                        Logger.Instance.Debug(string.Format("Deleting file {0} in restore path...", oldFile.FullName));
                        oldFile.Delete();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Debug(string.Format("Could not delete file {0} in restore destination path because of: {1}", oldFile.FullName, ex.Message), ex);
                        //swallow implicit file share conflicts
                    }
                }
            }

            //restore files in root
            foreach (var filename in Melretro.IO.Helpers.GetFilesInDirectory(StorageSession, sourceFilePath))
            {
                var backupFileName = filename;
                var restoreFileName = filename.Remove(filename.Length - ".pb".Length);
                FileCopyHelper.CopyFileForComponent(CopyEngine, sourceFilePath, backupFileName, componentRestorePath, restoreFileName);
            }

            //recursive for subdirectories
            foreach (string directory in Melretro.IO.Helpers.GetSubdirectories(StorageSession, sourceFilePath))
            {
                RecursiveCopyFilesForComponent(Path.Combine(sourceFilePath, directory), Path.Combine(componentRestorePath, directory));
            }
        }

        protected static void ResolveComponentBackupSubdirectories(string sourceFilePathRoot, string componentRestorePathRoot, FileDescription fileDescription, out string sourceFilePath, out string componentRestorePath)
        {
            if (fileDescription.ComponentBackupSubdirectory != null)
            {
                //backups always come from the subdirectory that matches the file description's fileSpecification
                sourceFilePath = Path.Combine(sourceFilePathRoot, fileDescription.ComponentBackupSubdirectory);

                //restores are slightly different as they will look for the directory name in the file description's
                //path that was associated to the filespecification as that is how we resolve our restore path
                string tempPath = fileDescription.Path;
                if (tempPath.EndsWith("\\"))
                {
                    tempPath = tempPath.TrimEnd(new[] {'\\'});
                }
                string resolvedFileSpecificationPath = Path.GetFileName(tempPath);
                if (!string.IsNullOrEmpty(resolvedFileSpecificationPath))
                {
                    componentRestorePath = Path.Combine(componentRestorePathRoot, resolvedFileSpecificationPath);
                }
                else
                {
                    //If this is the case, then the file specification was the root path, and it had no file specification
                    //when the backup was made; consequently, we want to restore it to the subdirectory
                    componentRestorePath = Path.Combine(componentRestorePathRoot, fileDescription.ComponentBackupSubdirectory);
                }
                Directory.CreateDirectory(componentRestorePath);
            }
            else
            {
                string backupSubdirectory = new DirectoryInfo(componentRestorePathRoot).Name;
                string sourcePath = Path.Combine(sourceFilePathRoot, backupSubdirectory);
                if (Melretro.IO.File.Helpers.DirectoryExists(sourcePath))
                {
                    //In this case, the restore request overrode the backup subdirectory; therefore, the restore directory already
                    //contained the backup set directory name.  Don't ever duplicate it
                    sourceFilePath = sourcePath;
                }
                else
                {
                    sourceFilePath = sourceFilePathRoot;
                }
                componentRestorePath = componentRestorePathRoot;
            }
        }
    }
}
