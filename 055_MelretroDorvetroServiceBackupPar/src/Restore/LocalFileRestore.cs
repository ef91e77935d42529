using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Microsoft.SharePoint;
using System.IO;
using System.Runtime;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
    /// <summary>
    /// Represents an instance of the Local File Web Application restore type.
    /// </summary>
    internal sealed class LocalFileRestore : RestoreTypeBase
    {
        /// <summary>
        /// Creates an instance of the <see cref="LocalFileRestore"/> class.
        /// </summary>
        /// <param name="restoreEngine"><see cref="PartialRestoreEngine"/> that will use this restore type.</param>
        internal LocalFileRestore(PartialRestoreEngine restoreEngine) : base(restoreEngine)
        { }
        #region Public methods
        /// <summary>
        /// Sets the configuration and flags to restore specified Site Collection.
        /// </summary>
        /// <param name="pbSite">Site Collection item to restore.</param>
        /// <exception cref="System.NotSupportedException">thrown if method is invoked as the Local File <see cref="RestoreTypeBase"/> doesn't support restoring Site Collections.</exception>
        internal override void RestoreSiteCollection(BackupSetPBSite pbSite)
        {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Sets the configuration and flags to restore specified Web Site.
        /// </summary>
        /// <param name="pbWebId">Id of the target Web Site.</param>
        /// <param name="pbWebSelected">Indicates if the Web Site is the final restorable item or it contains other nested restorable items.</param>
        /// <exception cref="System.NotSupportedException">thrown if method is invoked as the Local File <see cref="RestoreTypeBase"/> doesn't support restoring Web Sites.</exception>
        internal override void RestoreWebSite(System.Guid pbWebId, bool pbWebSelected)
        {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Recurses Web Site contents.
        /// </summary>
        /// <param name="pbWeb">Restored Web Site collection.</param>
        internal override void RecurseWebSite(BackupSetPBWeb pbWeb)
        {
            if (pbWeb.RootFolder == null)
                return;

            using (SPObjectBuilder spBuilder = new SPObjectBuilder(RestoreEngine))
            {
                InternalPBWeb sourceInternalPBWeb = null;
                InternalPBWeb diffInternalPBWeb = null;

                try
                {
                    sourceInternalPBWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, pbWeb.Id);

                    InternalPBFolder diffInternalPBFolder = null;

                    if (RestoreConfig.HasRelatedDifferential && PartialBackupSetHelper.CatalogFileExists(RestoreEngine.StorageSession, RestoreConfig.RelatedDifferentialBackupSetDirectory, pbWeb.Id))
                    {
                        diffInternalPBWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.RelatedDifferentialBackupSetDirectory, pbWeb.Id);
                        diffInternalPBFolder = diffInternalPBWeb.RootFolder;
                    }

                    RecurseFolder(spBuilder, null, pbWeb.RootFolder, null, sourceInternalPBWeb.RootFolder, sourceInternalPBWeb, null, diffInternalPBFolder);
                    RestoreConfig.ProcessedWebs++;
                }
                finally
                {
                    if (sourceInternalPBWeb != null)
                        sourceInternalPBWeb.Dispose();
                    if (diffInternalPBWeb != null)
                        diffInternalPBWeb.Dispose();
                }
            }
        }
        /// <summary>
        /// Sets the configuration and flags to restore specified <see cref="Microsoft.SharePoint.SPList"/>.
        /// </summary>
        /// <param name="pbListId">Id of the target <see cref="Microsoft.SharePoint.SPList"/>.</param>
        /// <exception cref="System.NotSupportedException">thrown if method is invoked as the Local File <see cref="RestoreTypeBase"/> doesn't support restoring Lists.</exception>
        internal override void RestoreList(System.Guid pbListId)
        {
            throw new System.NotSupportedException();
        }
        /// <summary>
        /// Recurses <see cref="Microsoft.SharePoint.SPList"/> contents.
        /// </summary>
        /// <param name="pbList">Restored <see cref="BackupSetPBList"/>.</param>
        internal override void RecurseList(BackupSetPBList pbList)
        {
            if (pbList.RootFolder == null)
                return;

            using (SPObjectBuilder spBuilder = new SPObjectBuilder(RestoreEngine))
            {
                InternalPBList sourceInternalPBList = null;
                InternalPBList fullInternalPBList = null;
                try
                {
                    sourceInternalPBList = (InternalPBList)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, pbList.Id);

                    InternalPBFolder fullInternalPBFolder = null;
                    if (RestoreConfig.HasRelatedDifferential && PartialBackupSetHelper.CatalogFileExists(RestoreEngine.StorageSession, RestoreConfig.RelatedDifferentialBackupSetDirectory, pbList.Id))
                    {
                        fullInternalPBList = (InternalPBList)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.RelatedDifferentialBackupSetDirectory, pbList.Id);
                        fullInternalPBFolder = fullInternalPBList.RootFolder;
                    }

                    RecurseFolder(spBuilder, null, pbList.RootFolder, sourceInternalPBList, sourceInternalPBList.RootFolder, null, fullInternalPBList, fullInternalPBFolder);
                }
                finally
                {
                    if (sourceInternalPBList != null)
                        sourceInternalPBList.Dispose();
                    if (fullInternalPBList != null)
                        fullInternalPBList.Dispose();
                }
            }
        }
        #endregion

        #region Protected methods
        /// <summary>
        /// Recurses the passed <see cref="BackupSetPBFolder"/>, finds the first file selected to restore and loads its
        /// contents into the restore configuration.
        /// </summary>
        /// <param name="spBuilder"><see cref="SPObjectBuilder"/> that manage the creation/opening of SharePoint objects.</param>
        /// <param name="spFolder">The SharePoint <see cref="SPFolder"/> that represent the folder itself.</param>
        /// <param name="pbFolder">The restored <see cref="BackupSetPBFolder"/>.</param>
        /// <param name="internalPBList">Backed up <see cref="InternalPBFolder"/> that contains the <see cref="BackupSetPBFolder"/> being restored.</param>
        /// <param name="internalPBFolder">Backed up <see cref="InternalPBFolder"/> that represent the folder itself.</param>
        /// <param name="internalPBWeb">Backed up <see cref="InternalPBWeb"/> that contains the <see cref="BackupSetPBFolder"/> being restored.</param>
        /// <param name="diffInternalPBList">Backed up <see cref="InternalPBList"/> that contains the <see cref="BackupSetPBFolder"/> being restored in the related Differential BackupSet.</param>
        /// <param name="diffInternalPBFolder">Backed up <see cref="InternalPBFolder"/> that represent the folder itself in the related Differential BackupSet.</param>
        protected override void RecurseFolder(SPObjectBuilder spBuilder, SPFolder spFolder, BackupSetPBFolder pbFolder, InternalPBList internalPBList, InternalPBFolder internalPBFolder,
                                                    InternalPBWeb internalPBWeb, InternalPBList diffInternalPBList, InternalPBFolder diffInternalPBFolder)
        {
            foreach (BackupSetPBFile pbFile in pbFolder.Files)
            {
                if (pbFile.Selected != null && (bool)pbFile.Selected)
                {
                    InternalPBFile file = internalPBFolder.GetInternalPBFileObject(pbFile.Id);
                    using (Stream fileStream = file.GetFileBinaryStream(internalPBFolder.FileDataStream))
                    {
                        if (fileStream.Length == 0) // stubbed file
                        {
                            string message = string.Format(ErrorMessages._1310022, file.Name);
                            Logger.Instance.Debug(message);
                            OperationMessages.Add(new Shared.Service.Backup.OperationMessage(1310022, message, OperationMessageLevel.Warning));
                            RestoreConfig.FileBytes = new byte[0];
                            return;
                        }
                        try
                        {
                            // for large files, MemoryFailPoint checks that enough memory is available;
                            // if it is not, it throws the InsufficientMemoryException.
                            if (file.Length > 10485760L)
                            {
                                using (new MemoryFailPoint((int)(file.Length / (1 * 1024 * 1024))))
                                {
                                    RestoreConfig.FileBytes = new byte[fileStream.Length];
                                }

                            }
                            else
                            {
                                RestoreConfig.FileBytes = new byte[fileStream.Length];
                            }

                            int offset = 0;
                            while (offset < RestoreConfig.FileBytes.Length)
                            {
                                int read = fileStream.Read(RestoreConfig.FileBytes, offset, RestoreConfig.FileBytes.Length - offset);
                                if (read == 0)
                                    break;
                                offset += read;
                            }
                            return;
                        }
                        catch (System.InsufficientMemoryException)
                        {
                            throw new Shared.PBException(string.Format(LocalizedStrings.Exception_InsufficientMemoryToLoadFile, file.Length));
                        }
                    }
                }
            }

            foreach (BackupSetPBFolder subpbFolder in pbFolder.SubFolders)
            {
                InternalPBFolder subInternalPBFolder = internalPBFolder.SubFolders[subpbFolder.Id];
                RecurseFolder(spBuilder, null, subpbFolder, internalPBList, subInternalPBFolder, internalPBWeb, diffInternalPBList, diffInternalPBFolder);
            }
        }
        /// <summary>
        /// Gets the target <see cref="SPList"/> object where the restored <see cref="InternalPBList"/> will be created in.
        /// </summary>
        /// <param name="pbList">Restored <see cref="InternalPBList"/>.</param>
        /// <returns><see cref="SPList"/> representing the target List in the BackupSet.</returns>
        /// <exception cref="System.NotSupportedException">thrown as this <see cref="RestoreTypeBase"/> doesn't support restoring <see cref="SPList"/> objects.</exception>
        protected override SPList GetTargetSPList(BackupSetPBList pbList)
        {
            throw new System.NotSupportedException();
        }
        #endregion
    }
}
