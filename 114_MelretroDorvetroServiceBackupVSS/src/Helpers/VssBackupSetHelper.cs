using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Melretro.Dorvetro.Service.Backup.VSS.PreviousVersions;
using Melretro.IO;
using Melretro.IO.File;
using Melretro.Dorvetro.Service.Backup.VSS.Backup;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Service.Backup.VSS.Helpers
{
    /// <summary>
    /// Helper class for dealing with VSS backup sets
    /// </summary>
    internal static class VssBackupSetHelper
    {
        /// <summary>
        /// Retrieves the list of new VSS backup sets with VSS components.
        /// </summary>
        /// <param name="backupSetRequests">List of new VSS backup set requests.</param>
        /// <returns>List of new backup sets.</returns>
        internal static VssBackupSetList GetVssBackupSets(IList<VssBackupSetRequest> backupSetRequests)
        {
            VssBackupSetList vssBackupSetList = new VssBackupSetList(backupSetRequests.Count);

            // Verify we don't already have any snapshots of these components
            foreach (var backupRequest in backupSetRequests)
            {
                try
                {
                    using (var storageSession = StorageSessionFactory.InitializeStorageSession(backupRequest.StorageOptions, false))
                    {
                        try
                        {
                            SharedHelper.OpenBackupSetDirectory(storageSession, backupRequest);
                        }
                        catch
                        {
                            // Not fail when cant open dir for ex.
                            continue;
                        }
                        
                        //Verify for each possible backup set metadata if one exist it will have a value
                        VssBackupSet vssBackupSet = null;
                        bool firstIteration = true;
                        foreach (var metadataFileName in GetMetadataFileName(backupRequest, storageSession))
                        {
                            //Read the backup file metadata or return null if unable to read it
                            VssBackupSetMetadata vssBackupSetMetadata = ReadBackupSetMetadata(storageSession, backupRequest, metadataFileName);

                            // Add the backup set to the list only if we found some VSS components
                            if (vssBackupSetMetadata != null)
                            {
                                if (backupRequest.BackupSetGuid != vssBackupSetMetadata.BackupSetGuid)
                                {
                                    throw new PBException("GUIDs do not match in request and backup set metadata!");
                                }

                                if(firstIteration)
                                {
                                    vssBackupSet = new VssBackupSet(
                                    vssBackupSetMetadata.BackupSetGuid,
                                    backupRequest.StorageOptions,
                                    backupRequest.BackupSetRoot,
                                    backupRequest.BackupSetDirectoryName,
                                    vssBackupSetMetadata.BackupSetAssemblyVersion,
                                    vssBackupSetMetadata.BackupType,
                                    vssBackupSetMetadata.FullFarmRestoreEligible,
                                    vssBackupSetMetadata.SearchRestoreEligible);
                                    
                                    firstIteration = false;
                                }
                                
                                // Add VSS Writer Components
                                foreach (var vssComponent in vssBackupSetMetadata.GetVssComponentsForWriter(SharedConstants.WriterIdSPVSSWriter))
                                {
                                    //When we retrieve the backup sets for the first time none of the components are selected
                                    vssComponent.Selected = false;                                    
                                    
                                    vssBackupSet.VssComponents.Add(vssComponent);
                                }
                                foreach (var vssComponent in vssBackupSetMetadata.GetVssComponentsForWriter(SharedConstants.WriterIdSQLWriter))
                                {
                                    //set default value
                                    vssComponent.Selected = false;

                                    vssBackupSet.VssComponents.Add(vssComponent);
                                }
                                foreach (var vssComponent in vssBackupSetMetadata.GetVssComponentsForWriter(SharedConstants.WriterIdRegistryWriter))
                                {
                                    vssComponent.Selected = false;
                                    vssBackupSet.VssComponents.Add(vssComponent);
                                }
                                foreach (var vssComponent in vssBackupSetMetadata.GetVssComponentsForWriter(SharedConstants.WriterIdIISConfigWriter))
                                {
                                    vssComponent.Selected = false;
                                    vssBackupSet.VssComponents.Add(vssComponent);
                                }
                                foreach (var vssComponent in vssBackupSetMetadata.GetVssComponentsForWriter(SharedConstants.WriterIdIISMetabaseWriter))
                                {
                                    vssComponent.Selected = false;
                                    vssBackupSet.VssComponents.Add(vssComponent);
                                }
                                foreach (var vssComponent in vssBackupSetMetadata.GetNonWriterVssComponents())
                                {
                                    vssComponent.Selected = false;
                                    vssBackupSet.VssComponents.Add(vssComponent);
                                }

                            }
                        }
                        
                        if (vssBackupSet != null && vssBackupSet.VssComponents.Count > 0)
                        {
                            vssBackupSetList.Add(vssBackupSet);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(string.Format(CultureInfo.CurrentCulture, "A problem occurred at time getting the operation {0}.", backupRequest.BackupSetDirectoryName), ex);
                }
            }

            return vssBackupSetList;
        }



        /// <summary>
        /// Constructs the metadata file name.
        /// </summary>
        /// <param name="backupSetRequest">Backup set request.</param>
        /// <param name="storageSession">Storage session.</param>
        /// <returns>Metadata file name.</returns>
        private static List<string> GetMetadataFileName(VssBackupSetRequest backupSetRequest, StorageSession storageSession)
        {
            //Populate all the metadata files names
            List<string> fileNames = new List<string>();

            string metadataFullFilename = string.Format(CultureInfo.InvariantCulture, "VssBackupMetadata{0}.pb", "_Full");
            string metadataDiffFilename = string.Format(CultureInfo.InvariantCulture, "VssBackupMetadata{0}.pb", "_Diff");

            string fullMetadataFileStatic = Path.Combine(backupSetRequest.BackupSetDirectory, "VssBackupMetadata.pb");
            string fullMetadataFile = Path.Combine(backupSetRequest.BackupSetDirectory, metadataFullFilename);
            string diffMetadataFile = Path.Combine(backupSetRequest.BackupSetDirectory, metadataDiffFilename);

            if (storageSession.FileExists(fullMetadataFileStatic))
                fileNames.Add("VssBackupMetadata.pb");
            
            if (storageSession.FileExists(fullMetadataFile))
                fileNames.Add(metadataFullFilename);

            if (storageSession.FileExists(diffMetadataFile))
                fileNames.Add(metadataDiffFilename);
            
            Logger.Instance.Verbose(string.Format("Metadata file recovered count {0}",fileNames.Count));

            return fileNames;
        }

        /// <summary>
        /// Deserializes a VSS backup set metadata file
        /// </summary>
        /// <param name="storageSession">Backup set storage session.</param>
        /// <param name="backupSetInfo">Backup set.</param>
        /// <param name="fileName">Metadata file name.</param>
        /// <returns>VSS backup set metadata read from the file, or null if the file doesn't exist</returns>
        private static VssBackupSetMetadata ReadBackupSetMetadata(StorageSession storageSession, IBackupSetInfo backupSetInfo, string fileName)
        {
            try
            {
                using (var metadataStream = (backupSetInfo != null)
                    ? storageSession.ConstructReadStream(backupSetInfo, fileName)
                    : storageSession.ConstructReadStream(fileName))
                {
                    try
                    {
                        return metadataStream.Convert<VssBackupSetMetadata>();
                    }
                    catch
                    {
                        metadataStream.Position = 0;
                        if (storageSession.StorageType == (StorageDevice)StorageLocationType.Local)
                        {
                            // Try to read it as a v3.5.0/3.6.0 file
                            var formatter = new BinaryFormatter { Binder = new BackupSetMetadataSerializationBinder() };
                            var previousVersions = (VssBackupSetMetadata30)formatter.Deserialize(metadataStream);
                            return previousVersions.Convert();
                        }

                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                string fullFileName = backupSetInfo != null ? Path.Combine(backupSetInfo.BackupSetDirectory, fileName) : fileName;
                Logger.Instance.Debug(string.Format(CultureInfo.CurrentCulture, "Could not open backup set metadata file {0} because of: {1}", fullFileName, ex.Message), ex);
                return null;
            }
        }

        /// <summary>
        /// Reads the VSS backup set metadata file
        /// </summary>
        /// <param name="storageSession">Backup to read backup set metadata from</param>
        /// <param name="serverName"> </param>
        /// <param name="backupSetInfo">Backup set for the backup</param>
        /// <param name="backupSetGuid">GUID for the backup set</param>
        /// <param name="isRemoteOperation">Whether this is a remote operation</param>
        /// <param name="backupType">The backup type</param>
        /// <returns>VSS backup set metadata</returns>
        internal static VssBackupSetMetadata GetVssBackupSetMetadata(StorageSession storageSession, string serverName, IBackupSetInfo backupSetInfo, Guid backupSetGuid, bool isRemoteOperation, VssBackupType backupType)
        {
            // Read the metadata from the metadata file
            string directory = backupSetInfo.BackupSetDirectory;
            string metadataFilename;
            if (!isRemoteOperation)
            {
                metadataFilename = "VssBackupMetadata.pb";
            }
            else
            {
                string serverNameOrLocal = !string.IsNullOrEmpty(serverName) ? serverName : Environment.MachineName.ToUpper();
                metadataFilename = string.Format(CultureInfo.CurrentCulture, "{0}.{1}", serverNameOrLocal, "VssBackupMetadata.pb");
            }

            string metadataFilePath = Path.Combine(directory, metadataFilename);
            if (!storageSession.FileExists(metadataFilePath))
            {
                switch (backupType)
                {
                    case VssBackupType.Full:
                    case VssBackupType.CopyFull:
                        {
                            string fullOrDiff = "_Full";
                            if (!isRemoteOperation)
                            {
                                metadataFilename = string.Format(CultureInfo.CurrentCulture, "VssBackupMetadata{0}.pb", fullOrDiff);
                            }
                            else
                            {
                                string serverNameOrLocal = !string.IsNullOrEmpty(serverName) ? serverName : Environment.MachineName.ToUpper();
                                metadataFilename = string.Format(CultureInfo.CurrentCulture, "{0}.{1}", serverNameOrLocal, string.Format(CultureInfo.CurrentCulture, "VssBackupMetadata{0}.pb", fullOrDiff));
                            }
                            break;
                        }
                    default:
                        {
                            string fullOrDiff = "_Diff";
                            if (!isRemoteOperation)
                            {
                                metadataFilename = string.Format(CultureInfo.CurrentCulture, "VssBackupMetadata{0}.pb", fullOrDiff);
                            }
                            else
                            {
                                string serverNameOrLocal = !string.IsNullOrEmpty(serverName) ? serverName : Environment.MachineName.ToUpper();
                                metadataFilename = string.Format(CultureInfo.CurrentCulture, "{0}.{1}", serverNameOrLocal, string.Format(CultureInfo.CurrentCulture, "VssBackupMetadata{0}.pb", fullOrDiff));
                            }
                            break;
                        }
                }
            }

            VssBackupSetMetadata metadata = ReadBackupSetMetadata(storageSession, backupSetInfo, metadataFilename);
            if (metadata == null)
            {
                throw new PBException(string.Format(CultureInfo.CurrentCulture, "Could not read backup set metadata from file {0}", metadataFilename));
            }

            // make sure GUIDs match
            if (backupSetGuid != metadata.BackupSetGuid)
            {
                throw new PBException("GUIDs do not match in request and backup set metadata!");
            }

            return metadata;
        }

        /// <summary>
        /// Reads the VSS backup set metadata file
        /// </summary>
        /// <param name="storageOptions">Backup to read backup set metadata from</param>
        /// <param name="serverName"> </param>
        /// <param name="backupSetInfo">Backup set for the backup</param>
        /// <returns>VSS backup set metadata</returns>
        internal static VssBackupSetMetadata GetVssBackupSetMetadata(StorageOptions storageOptions, string serverName, IBackupSetInfo backupSetInfo)
        {
            using (var storageSession = StorageSessionFactory.InitializeStorageSession(storageOptions, false))
            {
                // Read the metadata from the metadata file
                string metadataFilename = !string.IsNullOrEmpty(serverName) ? string.Format(CultureInfo.CurrentCulture, "{0}.{1}", serverName, "VssBackupMetadata.pb") : "VssBackupMetadata.pb";
                return GetVssBackupSetMetadata(storageSession, backupSetInfo, metadataFilename);
            }
        }

        /// <summary>
        /// Gets the VSS backup set metadata file name.
        /// </summary>
        /// <param name="storageSession">Backup set storage session.</param>
        /// <param name="serverName"></param>
        /// <param name="backupSetInfo">Backup set.</param>
        /// <param name="backupType"></param>
        /// <returns>Metadata.</returns>
        internal static VssBackupSetMetadata GetVssBackupSetMetadata(StorageSession storageSession, string serverName, IBackupSetInfo backupSetInfo, VssBackupType backupType)
        {
            string fullOrDiff;
            string filename;
            // Read the metadata from the metadata file
            switch (backupType)
            {
                case VssBackupType.Full:
                case VssBackupType.CopyFull:
                    fullOrDiff = "_Full";
                    break;
                default:
                    fullOrDiff = "_Diff";
                    break;
            }
            var metadataFilename = string.Format(CultureInfo.CurrentCulture, "VssBackupMetadata{0}.pb", fullOrDiff);

            if (!string.IsNullOrEmpty(serverName))
            {
                filename = string.Format(CultureInfo.CurrentCulture, "{0}.{1}", serverName, metadataFilename);
            }
            else
            {
                filename = metadataFilename;
            }
            return GetVssBackupSetMetadata(storageSession, backupSetInfo, filename);
        }

        /// <summary>
        /// Reads the VSS backup set metadata file
        /// </summary>
        /// <param name="storageOptions">Backup to read backup set metadata from</param>
        /// <param name="backupSetInfo">Backup set for the backup</param>
        /// <param name="backupSetMetadataFilename">Backup set metadata filename</param>
        /// <returns>VSS backup set metadata</returns>
        internal static VssBackupSetMetadata GetVssBackupSetMetadata(StorageOptions storageOptions, IBackupSetInfo backupSetInfo, string backupSetMetadataFilename)
        {
            using (var storageSession = StorageSessionFactory.InitializeStorageSession(storageOptions, false))
            {
                // Read the metadata from the metadata file
                return GetVssBackupSetMetadata(storageSession, backupSetInfo, backupSetMetadataFilename);
            }
        }

        /// <summary>
        /// Reads the VSS backup set metadata file
        /// </summary>
        /// <param name="storageSession">Backup to read backup set metadata from</param>
        /// <param name="backupSetInfo">Backup set for the backup</param>
        /// <param name="backupSetMetadataFilename">Backup set metadata filename</param>
        /// <returns>VSS backup set metadata</returns>
        internal static VssBackupSetMetadata GetVssBackupSetMetadata(StorageSession storageSession, IBackupSetInfo backupSetInfo, string backupSetMetadataFilename)
        {
            // Read the metadata from the metadata file
            VssBackupSetMetadata metadata = ReadBackupSetMetadata(storageSession, backupSetInfo, backupSetMetadataFilename);
            if (metadata == null)
            {
                throw new PBException(string.Format(CultureInfo.CurrentCulture, "Could not read backup set metadata from file {0}", backupSetMetadataFilename));
            }

            return metadata;
        }

        /// <summary>
        /// Finds the dependent component
        /// </summary>
        /// <param name="backupSetMetadata">Backup set metadata</param>
        /// <param name="vssComponentDependency">Dependent component</param>
        /// <returns>Dependent component</returns>
        internal static VssWriterComponent FindDependentComponent(VssBackupSetMetadata backupSetMetadata, VssWriterComponentDependency vssComponentDependency)
        {
            // Next We need to find the component in ourselves.  We do not know if it was a writer or non-writer
            // component so we must search both
            IList<VssWriterComponent> dependentVssWriterComponents = backupSetMetadata.GetVssComponentsForWriter(vssComponentDependency.WriterId);
            var allVssComponents = backupSetMetadata.GetVssComponentsForWriterFromServiceApp(vssComponentDependency.WriterId);

            allVssComponents.AddRange(dependentVssWriterComponents);

            if (allVssComponents.Count > 0)
            {
                return allVssComponents.FirstOrDefault(testComponent => testComponent.Name.Equals(vssComponentDependency.Name));
            }
            throw new PBException(string.Format(CultureInfo.CurrentCulture, "Could not find components for writer {0} in backup set!", vssComponentDependency.WriterId));
        }

        /// <summary>
        /// Imports backup sets with metadata.
        /// </summary>
        /// <param name="storageOptions">The backup to import from</param>
        /// <param name="backupSetRoot">Backup set root</param>
        /// <param name="subDirectory">Backup set sub directory</param>
        /// <param name="managementServiceName"></param>
        internal static void ImportBackupSet(StorageOptions storageOptions, string backupSetRoot, string subDirectory, string managementServiceName)
        {
            using (var storageSession = StorageSessionFactory.InitializeStorageSession(storageOptions, false))
            {
                VssBackupSetMetadata metadata = null;
                string componentPath = Path.Combine(backupSetRoot, subDirectory);
                try
                {
                    // get all the files in the backup set
                    var subFiles = Melretro.IO.Helpers.GetFilesInDirectory(storageSession, componentPath);
                    if (storageSession.FileExists(Path.Combine(componentPath, "VssBackupMetadata.pb")))
                    {
                        // if there is a metadata file read it
                        metadata = VssBackupSetHelper.ReadBackupSetMetadata(storageSession, null, Path.Combine(componentPath, "VssBackupMetadata.pb"));
                    }
                    else if (storageSession.FileExists(Path.Combine(componentPath, "VssBackupMetadata_Diff.pb")))
                    {
                        // if there is a diff metadata file read it
                        metadata = VssBackupSetHelper.ReadBackupSetMetadata(storageSession, null, Path.Combine(componentPath, "VssBackupMetadata_Diff.pb"));
                    }
                    else if (storageSession.FileExists(Path.Combine(componentPath, "VssBackupMetadata_Full.pb")))
                    {
                        // if there is a full metadata file read it
                        metadata = VssBackupSetHelper.ReadBackupSetMetadata(storageSession, null, Path.Combine(componentPath, "VssBackupMetadata_Full.pb"));
                    }
                }
                catch (Exception ex)
                {
                    throw new PBException(string.Format(CultureInfo.CurrentCulture, "Directory {0} skipped during import. A problem occurred reading the directory or reading the metadata file(s) because of: {1}", componentPath, ex.Message), ex);
                }

                // apparently this is a backupset, recreate it
                if (metadata != null)
                {
                    var recreatedOperationId = Guid.NewGuid();

                    if (metadata != null)
                    {
                        string farmConfigDir = Path.Combine(componentPath, SharedResources.FullFarmBackup_FarmConfigurationFolder);
                        metadata.HasFullFarmConfig = storageSession.DirectoryExists(farmConfigDir);

                        VssBackupOperationConfig config = metadata.RecreateOperation(recreatedOperationId, storageOptions, backupSetRoot, subDirectory);
                        config.ManagementServiceName = managementServiceName;
                        VssSPProtectionProvider.Instance.OnOperationConfigImported(config, metadata.BackupSetAssemblyVersion);
                    }
                }
                else
                    throw new PBException(string.Format(CultureInfo.CurrentCulture, "Directory {0} skipped during import.  Metadata file not found.", componentPath));
            }
        }

        /// <summary>
        /// Retrieve the farm config file list
        /// </summary>
        /// <param name="storageOptions">Backup options</param>
        /// <param name="backupSetPath">Backup set path</param>
        /// <returns>File names in farm config directory, to use with <see cref="GetFarmConfigFile"/></returns>
        internal static List<string> GetFarmConfigFileList(StorageOptions storageOptions, string backupSetPath)
        {
            List<string> filenames = new List<string>();

            string configDirectory = Path.Combine(backupSetPath, "SPBFarmConfiguration");

            using (var storageSession = StorageSessionFactory.InitializeStorageSession(storageOptions, false))
            {
                foreach (string file in Melretro.IO.Helpers.GetFilesInDirectory(storageSession, configDirectory))
                {
                    filenames.Add(System.IO.Path.GetFileName(file));
                }
            }
            return filenames;
        }

        /// <summary>
        /// Retrieve the contents of a file in the backup set
        /// </summary>
        /// <param name="storageOptions">Backup options</param>
        /// <param name="backupSetPath">Backup set path</param>
        /// <param name="configFilename">File Name (use GetFarmConfigFileList)</param>
        /// <returns>Contents of file (usually in xml)</returns>
        internal static byte[] GetFarmConfigFile(StorageOptions storageOptions, string backupSetPath, string configFilename)
        {
            string filePath = Path.Combine(Path.Combine(backupSetPath, "SPBFarmConfiguration"), configFilename);
            bool uncompressed = System.IO.Path.GetExtension(filePath).Equals(".pbfc", StringComparison.InvariantCultureIgnoreCase);

            using (var storageSession = StorageSessionFactory.InitializeStorageSession(storageOptions, false))
            {
                using (Stream fileReader = storageSession.ConstructReadStream(filePath))
                {
                    byte[] buffer = new byte[fileReader.Length];
                    int offset = 0;
                    int read;
                    while (offset < buffer.Length && (read = fileReader.Read(buffer, offset, buffer.Length - offset)) > 0)
                    {
                        offset += read;
                    }
                    if (uncompressed)
                    {
                        // if its regular xml file, it is already uncompressed - skip it.
                        return buffer;
                    }

                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (GZipStream gZipStream = new GZipStream(memoryStream, CompressionMode.Compress))
                        {
                            gZipStream.Write(buffer, 0, buffer.Length);
                            gZipStream.Flush();
                        }
                        return memoryStream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Constructs the correct root path to the component.  This is done to take into account possible servers in the directory structure
        /// </summary>
        /// <param name="backupSetAssemblyVersion">Server version of the assembly that wrote this backup set</param>
        /// <param name="backupSetDirectory">The full directory path to the backup set</param>
        /// <param name="serverName">Server that the component belongs to</param>
        /// <param name="componentName">Name of the component for which we need the path</param>
        /// <returns>Returns the root path for the component</returns>
        internal static string ConstructBackupSetComponentRoot(Version backupSetAssemblyVersion, string backupSetDirectory, string serverName, string componentName)
        {
            // Version that supports the server directory structure
            Version remoteDirectoryBrowseSupportingVersion = new Version(3, 1, 5);
            if (backupSetAssemblyVersion >= remoteDirectoryBrowseSupportingVersion)
            {
                return Path.Combine(Path.Combine(backupSetDirectory, serverName), componentName);
            }
            return Path.Combine(backupSetDirectory, componentName);
        }

        /// <summary>
        /// Creates a unique temporary folder. for use with geting meta data under ServiceApplication backup/restore operation.
        /// </summary>
        /// <returns>Returns the name of the temporary folder created.</returns>
        internal static string GetServiceApplicationTempFolder()
        {
            string tempFolder = Path.Combine(Path.GetTempPath(), "ApplicationServices");
            try
            {
                string directoryName = string.Empty;
                int index = 0;
                do
                {
                    directoryName = string.Format("{0}_{1}", tempFolder, index++);
                } while (Melretro.IO.File.Helpers.DirectoryExists(directoryName));

                tempFolder = directoryName;
                Melretro.IO.File.Helpers.CreateDirectory(tempFolder);
            }
            catch (Exception e)
            {
                string msg = string.Format(CultureInfo.CurrentUICulture, "Unable to create temp folder '{0}'.", tempFolder);
                Logger.Instance.Warn(msg, e);
            }
            return tempFolder;
        }
    }
}
