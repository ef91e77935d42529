/*
 * Restores a VSS backup set by copying its stored files into the plain folder given by
 * FileCopyRestorePath, rather than handing them back to writers. The constructor checks that
 * folder and creates it if needed. Restore first loads backup set metadata for the main server and
 * every associated server into backupSetMetadataList, then adds up the uncompressed bytes of the
 * selected components and copies each one. CopyFilesForComponent recurses into component
 * dependencies, which FindDependentComponent resolves against that list. All copies share the
 * CopyEngine inherited from RestoreEngine, and it is stopped when Restore ends, even on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melretro.IO.File;
using Melretro.Dorvetro.Service.Backup.VSS.Backup;
using Melretro.Dorvetro.Service.Backup.VSS.File;
using Melretro.Dorvetro.Service.Backup.VSS.Helpers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.IO.Compression;

namespace Melretro.Dorvetro.Service.Backup.VSS.Restore
{
    internal sealed class FileRestoreEngine : RestoreEngine
    {
        /// <summary>
        /// Holds the main server's metadata first, then one entry per associated server that
        /// loaded. Only GetVssBackupSetMetadata fills it, so dependency lookups find nothing until
        /// Restore has called that method.
        /// </summary>
        private readonly IList<VssBackupSetMetadata> backupSetMetadataList = new List<VssBackupSetMetadata>();

        internal FileRestoreEngine(VssRestoreOperation operation)
            : base(operation)
        {
            // A null or empty path is rejected before any directory work is attempted.
            if (string.IsNullOrEmpty(RestoreConfig.FileCopyRestorePath))
            {
                throw new PBException("The FileCopyRestorePath must be set for a restore type of CopyFilesOnly");
            }


            // Both a false result and an exception from CheckCreateDirectory end as a PBException
            // with the same message. The catch also catches the PBException thrown just inside and
            // wraps it as the inner exception.
            try
            {
                if (SharedHelper.CheckCreateDirectory(RestoreConfig.FileCopyRestorePath) == false)
                {
                    throw new PBException(string.Format("The file copy restore path {0} is invalid", RestoreConfig.FileCopyRestorePath));
                }
            }
            catch (Exception ex)
            {
                throw new PBException(string.Format("The file copy restore path {0} is invalid", RestoreConfig.FileCopyRestorePath), ex);
            }
        }

        internal override void Restore()
        {
            try
            {
                // This must run before any copying, because dependency resolution searches the
                // list it fills.
                GetVssBackupSetMetadata();

                // The totals are added onto whatever TotalUncompressedBytes already holds, and
                // only selected components count.
                foreach (VssComponent component in RestoreConfig.Components)
                {
                    if (component.Selected)
                    {
                        //Add up the uncompressed bytes
                        RestoreConfig.TotalUncompressedBytes += component.TotalFileUncompressedBytes;
                    }
                }
                Logger.Instance.Debug(String.Format("Total uncompressed bytes for local selected components: {0:0.000} KB", RestoreConfig.TotalUncompressedBytes / 1024.0));

                // The enumerator is driven by hand so that the first selected component is always
                // copied before the encryption-key check below is made.
                IEnumerator<VssComponent> selectedComponents = RestoreConfig.Components.Where(c => c.Selected).GetEnumerator();
                if (selectedComponents.MoveNext())
                {
                    CopyFilesForComponent(selectedComponents.Current);
                }
                // ReportComponentCopyFailure sets InvalidEncryptionKey when the first component
                // failed with an EncryptionKeyException. In that case no further selected
                // components are copied.
                if (!InvalidEncryptionKey)
                {
                    while (selectedComponents.MoveNext())
                    {
                        CopyFilesForComponent(selectedComponents.Current);
                    }
                }
            }
            finally
            {
                // The copy engine is stopped even when metadata loading or a component copy
                // throws.
                CopyEngine.Stop();
            }
        }

        private void CopyFilesForComponent(VssComponent backupSetComponent)
        {
            // The component's source root inside the backup set is built from the set's assembly
            // version, the backup set directory, the component's server name and its name.
            string componentBackupSetSourceFilePath = VssBackupSetHelper.ConstructBackupSetComponentRoot(BackupSetMetadata.BackupSetAssemblyVersion, RestoreConfig.BackupSetDirectory, backupSetComponent.ServerName, backupSetComponent.Name);

            //Before we can restore the files, first verify that the restore path will be valid
            string componentRestorePath = Path.Combine(RestoreConfig.FileCopyRestorePath, backupSetComponent.Name);
            // If FileCopyRestorePath joined with the component name exceeds 131 characters, the
            // files go straight into FileCopyRestorePath. Components with long names can therefore
            // share one folder.
            if (componentRestorePath.Length > 131)
            {
                //the path is too long.  if the path is too long, then we will copy the files without the component name
                componentRestorePath = RestoreConfig.FileCopyRestorePath;
            }

            // A failure in this block is reported for this component only. The dependency handling
            // below still runs afterwards.
            try
            {
                //check if there are any files to restore or do we just want to create restore paths??
                if (backupSetComponent.Files.Count > 0)
                {
                    //if there no files to restore, don't bother creating the path
                    Directory.CreateDirectory(componentRestorePath);

                    //loop the file specifications and process each individvally
                    foreach (FileDescription fileDescription in backupSetComponent.Files)
                    {
                        string sourceFilePath;
                        string restorePath;
                        // Works out which subfolder to read from and which to write to for this
                        // file description, and creates the restore folder when a backup
                        // subdirectory is set.
                        ResolveComponentBackupSubdirectories(componentBackupSetSourceFilePath, componentRestorePath, fileDescription, out sourceFilePath, out restorePath);

                        // A specification of "*" copies the whole source tree. Any other
                        // specification is a single file stored with a ".pb" suffix. For example,
                        // "db.mdf" is read as "db.mdf.pb" and written back as "db.mdf".
                        if (fileDescription.FileSpecification.Equals("*"))
                        {
                            RecursiveCopyFilesForComponent(sourceFilePath, restorePath);
                        }
                        else
                        {
                            //copy it with a .pb extension
                            string backupFileName = fileDescription.FileSpecification + ".pb";
                            string restoreFileName = fileDescription.FileSpecification;
                            FileCopyHelper.CopyFileForComponent(CopyEngine, sourceFilePath, backupFileName, restorePath,
                                                                restoreFileName);
                        }
                    }
                }

                // When the engine does not wait for destination files to close, it is reset after
                // each component.
                if (CopyEngine.WaitForDestinationFileClose == false)
                {
                    CopyEngine.Reset();
                }
            }
            catch (Exception ex)
            {
                // ReportComponentCopyFailure records an EncryptionKeyException as an error and
                // sets InvalidEncryptionKey. Every other exception becomes a warning.
                string message = string.Format(ErrorMessages._1210008, backupSetComponent.Name, backupSetComponent.Description, ex.Message);
                ReportComponentCopyFailure(1210008, message, ex);
            }

            // Each writer dependency is looked up and copied through this same method. A failed
            // lookup throws outside the try above, so it propagates up to Restore.
            VssWriterComponent writerComponent = backupSetComponent as VssWriterComponent;
            if (writerComponent != null)
            {
                // Copy files for component dependencies
                foreach (VssWriterComponentDependency writerComponentDependency in writerComponent.Dependencies)
                {
                    VssWriterComponent dependentComponent = FindDependentComponent(writerComponentDependency);
                    CopyFilesForComponent(dependentComponent);
                }
            }

            VssNonWriterComponent nonWriterComponent = backupSetComponent as VssNonWriterComponent;
            if (nonWriterComponent != null)
            {
                // Copy files for non-writer component dependencies unless it's the Certificate Store component
                if (nonWriterComponent.Name.Equals(string.Format("Certificate_Store_{0}", nonWriterComponent.ServerName)) &&
                    nonWriterComponent.Dependencies.Count == 0)
                {
                    // This branch covers a component named "Certificate_Store_" plus its server
                    // name that has no dependencies. Its files are copied only when there is no
                    // related differential restore. In either case the method returns here, so the
                    // dependency loop is skipped.
                    if (RestoreConfig.HasRelatedDifferentialRestore == false)
                    {
                        CopyCertificateFiles(nonWriterComponent, componentBackupSetSourceFilePath, componentRestorePath);
                    }
                    return;
                }
                // A dependency whose name matches the containing component (case-insensitive,
                // current culture) is not restored. It is only logged at verbose level.
                foreach (VssNonWriterComponentDependency nonWriterComponentDependency in nonWriterComponent.Dependencies)
                {
                    //Skip a dependency that exists with the same name as the containing VSS component in the same machine
                    if (nonWriterComponentDependency.Name.Equals(nonWriterComponent.Name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        var logMessage =
                            string.Format("Skipping restore for dependency '{0} - {1}' that belongs to non VSS component '{2} - {3}'",
                            nonWriterComponentDependency.Name, nonWriterComponentDependency.ServerName,
                            nonWriterComponent.Name, nonWriterComponent.ServerName);
                        Logger.Instance.Verbose(logMessage);

                    }
                    else
                    {
                        // Every other non-writer dependency is resolved and copied recursively, in
                        // the order listed.
                        var dependentComponent = FindDependentComponent(nonWriterComponentDependency);
                        CopyFilesForComponent(dependentComponent);
                    }
                }
            }
        }

        /// <summary>
        /// Copies each file in the source root under an unchanged name, with no ".pb" suffix
        /// removed. The copy goes through SimpleFileCopyRestore using the service buffer size
        /// instead of CopyEngine. Failures are logged as warnings and never set
        /// InvalidEncryptionKey.
        /// </summary>
        private void CopyCertificateFiles(VssNonWriterComponent certificateComponent, string sourceFilePathRoot, string componentRestorePathRoot)
        {
            try
            {
                if (!Directory.Exists(componentRestorePathRoot))
                {
                    Directory.CreateDirectory(componentRestorePathRoot);
                }
                // Each returned name is joined to both the source root and the restore root, so
                // the folder layout matches one-to-one.
                var certificateFilesInBackup = Melretro.IO.Helpers.GetFilesInDirectory(StorageSession, sourceFilePathRoot);
                foreach (var fileName in certificateFilesInBackup)
                {
                    var sourceFilePath = Path.Combine(sourceFilePathRoot, fileName);
                    var destinationPath = Path.Combine(componentRestorePathRoot, fileName);
                    Melretro.IO.Helpers.SimpleFileCopyRestore(StorageSession, sourceFilePath, destinationPath, BackupServer.Instance.ServiceConfig.FileCopierBufferSize);
                }
                if (false == CopyEngine.WaitForDestinationFileClose)
                {
                    CopyEngine.Reset();
                }
            }
            catch (Exception ex)
            {
                string message = string.Format(ErrorMessages._1210008, certificateComponent.Name, certificateComponent.Description, ex.Message);
                OperationMessages.Add(new OperationMessage(1210008, message, OperationMessageLevel.Warning));
                Logger.Instance.Warn(message, ex);
            }
        }

        // This retrieves the metadata files for all associate server names except for BackupServerName
        // because that one was already retrieved
        private void GetVssBackupSetMetadata()
        {
            // The main server's metadata, loaded by the base constructor, is placed first, so
            // lookups for that server find it before any other entry.
            backupSetMetadataList.Add(BackupSetMetadata);

            List<string> associatedServerNames = new List<string>();

            // Collects distinct server names other than BackupServerName, using ordinal
            // comparison. For example, components on A, B, B with main server A give the list [B].
            foreach (VssComponent testVssComponent in BackupSetMetadata.VssComponents)
            {
                if (!testVssComponent.ServerName.Equals(BackupSetMetadata.BackupServerName)
                    && !associatedServerNames.Contains(testVssComponent.ServerName))
                {
                    associatedServerNames.Add(testVssComponent.ServerName);
                }
            }

            foreach (string associatedServerName in associatedServerNames)
            {
                try
                {
                    // If one server's metadata fails to load, it is logged at debug level and
                    // skipped. Any dependency on that server then throws later in
                    // FindDependentComponent.
                    VssBackupSetMetadata associatedMetadataFile = VssBackupSetHelper.GetVssBackupSetMetadata(StorageSession, associatedServerName, RestoreConfig, RestoreConfig.RequestBackupSetGuid, true, RestoreConfig.BackupType);
                    backupSetMetadataList.Add(associatedMetadataFile);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Debug(String.Format(
                        "Could not open backup set metadata file for server {0} because of: {1}",
                        associatedServerName, ex.Message), ex);
                    //Swallow any exceptions because this backup set folder may not exist.  Some of the restore
                    //logic deep inside of this method doesn't handle this, therefore we simply continue to
                    //work without this folder and log this information
                }
            }
        }

        private VssWriterComponent FindDependentComponent(VssWriterComponentDependency vssComponentDependency)
        {
            // Here the server name is matched ignoring case under the invariant culture. The
            // non-writer overload compares it exactly.
            VssBackupSetMetadata dependentServerBackupSetMetadata = backupSetMetadataList.FirstOrDefault(testBackupSetMetadata =>
                string.Equals(testBackupSetMetadata.BackupServerName, vssComponentDependency.ServerName, StringComparison.InvariantCultureIgnoreCase));
            if (dependentServerBackupSetMetadata == null)
            {
                throw new PBException(string.Format("Could not find backup set metadata for component dependency {0} with writer ID {1} and server {2}",
                    vssComponentDependency.Name, vssComponentDependency.WriterId, vssComponentDependency.ServerName));
            }

            // Within that server's metadata, components are narrowed by writer ID and then matched
            // exactly by name. The first match is returned.
            var vssComponents = dependentServerBackupSetMetadata.GetVssComponentsForWriter(vssComponentDependency.WriterId);
            VssWriterComponent vssDependentComponent = vssComponents.FirstOrDefault(testComponent => testComponent.Name.Equals(vssComponentDependency.Name));
            if (vssDependentComponent != null)
            {
                return vssDependentComponent;
            }
            throw new PBException(string.Format("Could not find dependent component for dependency {0} with writer ID {1} and server {2} in backup set!",
                vssComponentDependency.Name, vssComponentDependency.WriterId, vssComponentDependency.ServerName));
        }

        /// <summary>
        /// Server and component name must both match exactly. A missing server and a missing
        /// component throw the same PBException message.
        /// </summary>
        private VssNonWriterComponent FindDependentComponent(VssNonWriterComponentDependency vssNonWriterComponentDependency)
        {
            VssBackupSetMetadata dependentServerBackupSetMetadata = backupSetMetadataList.
                FirstOrDefault(testBackupSetMetadata => testBackupSetMetadata.BackupServerName.Equals(vssNonWriterComponentDependency.ServerName));
            if (dependentServerBackupSetMetadata != null)
            {
                VssNonWriterComponent vssDependentComponent = dependentServerBackupSetMetadata.
                    GetNonWriterVssComponents().FirstOrDefault(testComponent => testComponent.Name.Equals(vssNonWriterComponentDependency.Name));
                if (vssDependentComponent != null)
                {
                    return vssDependentComponent;
                }
            }
            throw new PBException(string.Format("Could not find dependent component for dependency {0} and server {1} in backup set!",
                vssNonWriterComponentDependency.Name, vssNonWriterComponentDependency.ServerName));
        }
    }
}
