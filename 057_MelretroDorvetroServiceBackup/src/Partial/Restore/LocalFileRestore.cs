/*
 * Extracts one selected backed-up file into memory, storing its bytes in RestoreConfig.FileBytes
 * instead of writing to SharePoint. Restoring whole site collections, webs or lists is not
 * supported and throws NotSupportedException. RecurseWebSite and RecurseList release the shared
 * SharePoint objects, read the catalog and walk the folder tree with a null SPFolder. Within each
 * folder, files are examined before subfolders.
 */
using System;
using System.IO;
using System.Runtime;
using Melretro.Dorvetro.Service.Backup.Helpers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Microsoft.SharePoint;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
    internal sealed class LocalFileRestore : RestoreTypeBase
    {
        internal LocalFileRestore(PartialRestoreEngine restoreEngine)
            : base(restoreEngine)
        { }

        internal override void RestoreSiteCollection(BackupSetPBSite pbSite)
        {
            throw new NotSupportedException();
        }

        internal override void RestoreWebSite(Guid pbWebId)
        {
            throw new NotSupportedException();
        }

        internal override void RecurseWebSite(BackupSetPBWeb pbWeb)
        {
            // Nothing is written to SharePoint in this mode, so any SharePoint objects still held
            // are released first.
            DisposeSPObjects();

            // A web with no backed-up root folder has no files to extract, so nothing happens.
            if (pbWeb.RootFolder != null)
            {
                using (SPObjectBuilder spBuilder = new SPObjectBuilder(RestoreEngine))
                {
                    InternalPBWeb internalPBWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, pbWeb.Id);

                    // The SPFolder argument is null because no live target folder exists here.
                    RecurseFolder(spBuilder, null, pbWeb.RootFolder, internalPBWeb, null, internalPBWeb.RootFolder);
                }
            }
        }

        internal override void RestoreList(Guid pbListId)
        {
            throw new NotSupportedException();
        }

        internal override void RecurseList(BackupSetPBList pbList)
        {
            DisposeSPObjects();

            if (pbList.RootFolder != null)
            {
                using (SPObjectBuilder spBuilder = new SPObjectBuilder(RestoreEngine))
                {
                    InternalPBList internalPBList = (InternalPBList)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, pbList.Id);
                    InternalPBWeb internalSPWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, internalPBList.ParentWeb);

                    RecurseFolder(spBuilder, null, pbList.RootFolder, internalSPWeb, internalPBList, internalPBList.RootFolder);
                }
            }
        }

        protected override void RecurseFolder(SPObjectBuilder spBuilder, SPFolder spFolder, BackupSetPBFolder pbFolder,  InternalPBWeb internalPBWeb, InternalPBList internalPBList, InternalPBFolder internalPBFolder)
        {
            // handle files first
            foreach (BackupSetPBFile pbFile in pbFolder.Files)
            {
                // The first selected file in a folder is loaded and then return ends this call.
                // The folder's remaining files and subfolders are skipped, but a calling level
                // carries on with its own loop.
                if (pbFile.Selected == true)
                {
                    InternalPBFile internalPBFile = internalPBFolder.GetInternalPBFileObject(pbFile.Id);
                    using (Stream fileInStream = internalPBFile.GetFileBinaryStream(internalPBFolder.FileDataStream))
                    {
                        // An empty file is only logged here. The allocation below then produces an
                        // empty array as well.
                        if (fileInStream.Length == 0)
                        {
                            Logger.Instance.Debug(string.Format("The file {0} for local restore has a length of 0 bytes", internalPBFile.Name));
                            RestoreConfig.FileBytes = new byte[0];
                        }

                        // check for out of memory
                        try
                        {
                            // if the length is > 10 MB, then use MemoryFailPoint
                            if (internalPBFile.Length > (10 * 1048576L))
                            {
                                // Files over 10 × 1,048,576 = 10,485,760 bytes are gated by a
                                // MemoryFailPoint sized in whole megabytes, truncated (for
                                // example, 26,000,000 bytes gives 24). If that memory is not
                                // available it throws InsufficientMemoryException before
                                // allocation.
                                using (new System.Runtime.MemoryFailPoint((int)(internalPBFile.Length / 1048576)))
                                {
                                    // The FileBytes setter accepts a value only when the restore
                                    // type is LocalFile, and throws NotSupportedException
                                    // otherwise.
                                    RestoreConfig.FileBytes = new byte[fileInStream.Length];
                                }
                            }
                            else
                            {
                                RestoreConfig.FileBytes = new byte[fileInStream.Length];
                            }
                            // The buffer is filled from the file's stream within the catalog
                            // folder's FileDataStream, up to the buffer's length.
                            FileIOHelper.ReadUpTo(fileInStream, RestoreConfig.FileBytes, 0, RestoreConfig.FileBytes.Length);
                            return;
                        }
                        catch (System.InsufficientMemoryException)
                        {
                            // A memory shortage is reported as PBException, giving the file length
                            // from the catalog.
                            throw new PBException(string.Format(BackupServiceResources.Exception_InsufficientMemoryToLoadFile , internalPBFile.Length));
                        }
                    }
                }
            }

            // recurse subfolders
            foreach (BackupSetPBFolder subPBFolder in pbFolder.SubFolders)
            {
                InternalPBFolder internalSubPBFolder = internalPBFolder.SubFolders[subPBFolder.Id];
                // Subfolders are always descended with a null SPFolder, whether or not they are
                // marked selected.
                RecurseFolder(spBuilder, null, subPBFolder, internalPBWeb, internalPBList, internalSubPBFolder);
            }
        }

        /// <summary>
        /// Lists have no target in local mode.
        /// </summary>
        protected override SPList GetTargetSPList(BackupSetPBList pbList)
        {
            throw new NotSupportedException();
        }
    }
}
