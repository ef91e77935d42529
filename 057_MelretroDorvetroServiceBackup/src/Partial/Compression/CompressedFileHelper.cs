using System;
using System.IO;

using Melretro.Dorvetro.Service.Backup.Database.Compression;
using Melretro.Dorvetro.Service.Backup.Helpers;
using Melretro.Dorvetro.Service.Backup.Partial.Backup;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
using Melretro.Dorvetro.Service.Backup.Partial.Restore;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Partial.Compression
{
    /// <summary>
    /// Helper class that provides methods to create file streams to read from or write into.
    /// </summary>
    internal static class CompressedFileHelper
    {
        /// <summary>
        /// Returns a CompressionOutputStream that can be written on to provide compression on the file data, and encryption if specified in the service configuration.
        /// </summary>
        /// <param name="backupEngine">The main backup engine.</param>
        /// <param name="parentObjectId">The ID of the parent object to which file being written belongs.</param>
        /// <returns>The CompressionOutputStream created.</returns>
        internal static CompressionOutputStream InitializeFileDataStream(PartialBackupEngine backupEngine, Guid parentObjectId)
        {
            return InitializeCompressedFileStream(backupEngine, parentObjectId, BackupServiceResources.FileSuffix_CompressedFileDataArchive);
        }

        /// <summary>
        /// Returns a CompressionOutputStream that can be written on to provide compression on the file object, and encryption if specified in the service configuration.
        /// </summary>
        /// <param name="backupEngine">The main backup engine.</param>
        /// <param name="parentObjectId">The ID of the parent object to which object being written belongs.</param>
        /// <returns>The CompressionOutputStream created.</returns>
        internal static CompressionOutputStream InitializeFileObjectStream(PartialBackupEngine backupEngine, Guid parentObjectId)
        {
            return InitializeCompressedFileStream(backupEngine, parentObjectId, BackupServiceResources.FileSuffix_CompressedObjectArchive);
        }

        /// <summary>
        /// Returns a CompressionOutputStream that can be written on to provide compression on the data, and encryption if specified in the service configuration.
        /// </summary>
        /// <param name="backupEngine">The main backup engine.</param>
        /// <param name="parentObjectId">The ID of the parent object to which data being written belongs.</param>
        /// <param name="fileSuffix">The suffix to be applied to the file to identify its type.</param>
        /// <returns>The CompressionOutputStream created.</returns>
        private static CompressionOutputStream InitializeCompressedFileStream(PartialBackupEngine backupEngine, Guid parentObjectId, String fileSuffix)
        {
            String archiveFilename = Path.Combine(backupEngine.BackupSetDirectory, parentObjectId + fileSuffix);
            Logger.Instance.Debug(String.Format("Compressed object/data archive filename: {0}", archiveFilename));

            //make sure file being created doesn't exist
            if (File.Exists(archiveFilename))
                throw new PBException(String.Format(BackupServiceResources.Exception_BackupArchiveFileExists, archiveFilename));

            FileStream networkFile = new FileStream(FileIOHelper.CreateFileHandle(archiveFilename, false, true, backupEngine.BackupSetDirectoryIsNetwork),
                System.IO.FileAccess.ReadWrite, 65536, false);

            return new CompressionOutputStream(backupEngine, networkFile);
        }

        /// <summary>
        /// Returns a DecompressionInputStream that can be read to provide decompression on file data, and decryption.
        /// </summary>
        /// <param name="restoreEngine">The main restore engine.</param>
        /// <param name="parentObjectId">The ID of the parent object from which file data is being read.</param>
        /// <returns>The DecompressionInputStream created.</returns>
        internal static DecompressionInputStream InitializeFileDataStream(PartialRestoreEngine restoreEngine, Guid parentObjectId)
        {
            return InitializeDecompressedFileStream(restoreEngine, parentObjectId, BackupServiceResources.FileSuffix_CompressedFileDataArchive);
        }

        /// <summary>
        /// Returns a DecompressionInputStream that can be read to provide decompression on file object, and decryption.
        /// </summary>
        /// <param name="restoreEngine">The main restore engine.</param>
        /// <param name="parentObjectId">The ID of the parent object from which file object is being read.</param>
        /// <returns>The DecompressionInputStream created.</returns>
        internal static DecompressionInputStream InitializeFileObjectStream(PartialRestoreEngine restoreEngine, Guid parentObjectId)
        {
            return InitializeDecompressedFileStream(restoreEngine, parentObjectId, BackupServiceResources.FileSuffix_CompressedObjectArchive);
        }

        /// <summary>
        /// Returns a DecompressionInputStream that can be read to provide decompression, and decryption if applicable.
        /// </summary>
        /// <param name="restoreEngine">The main restore engine.</param>
        /// <param name="parentObjectId">The ID of the parent object from which data is being read.</param>
        /// <param name="fileSuffix">The suffix to be applied to the file to identify its type.</param>
        /// <returns>The DecompressionInputStream created.</returns>
        private static DecompressionInputStream InitializeDecompressedFileStream(PartialRestoreEngine restoreEngine, Guid parentObjectId, String fileSuffix)
        {
            String archiveFilename = Path.Combine(restoreEngine.BackupSetDirectory, parentObjectId + fileSuffix);
            Logger.Instance.Debug(String.Format("Compressed object/data archive filename: {0}", archiveFilename));

            //make sure file being read exists
            if (!File.Exists(archiveFilename))
                throw new PBException(String.Format(BackupServiceResources.Exception_WebFileArchiveDoesNotExist));

            FileStream networkFile = new FileStream(FileIOHelper.CreateFileHandle(archiveFilename, true, true, false),
                System.IO.FileAccess.Read, 65536, false);

            return new DecompressionInputStream(restoreEngine, networkFile);
        }

        /// <summary>
        /// Gets an InternalPBFile instance by deserializing the object from the compressed backup archives.
        /// </summary>
        /// <param name="fileLocator">The internal SharePoint file locator for the file.</param>
        /// <param name="fileObjectStream">The stream to read the file object serialized string</param>
        /// <returns>An InternalPBFile instance representing the file.</returns>
        internal static InternalPBFile GetInternalPBFileObject(InternalPBFileLocator fileLocator, DecompressionInputStream fileObjectStream)
        {
            using (Stream objectStream = GetObjectOrDataStream(fileLocator, fileObjectStream))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                return (InternalPBFile)formatter.Deserialize(objectStream);
            }
        }

        /// <summary>
        /// Gets an InternalPBListItem instance by deserializing the object from the compressed backup archives.
        /// </summary>
        /// <param name="listItemLocator">The internal SharePoint list item locator for the list item.</param>
        /// <param name="fileObjectStream">The stream to read the list item object serialized string</param>
        /// <returns>An InternalPBListItem instance representing the list item.</returns>
        internal static InternalPBListItem GetInternalPBListItemObject(InternalPBListItemLocator listItemLocator, DecompressionInputStream fileObjectStream)
        {
            using (Stream objectStream = GetObjectOrDataStream(listItemLocator, fileObjectStream))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                return (InternalPBListItem)formatter.Deserialize(objectStream);
            }
        }

        /// <summary>
        /// Gets an stream from which the object/data can be read
        /// </summary>
        /// <param name="archivableObject">The internal SharePoint object for which serialized object/data is being read.</param>
        /// <param name="decompressionStream">The stream to read the object/data serialized string</param>
        /// <returns>A stream from which the object/data can be read.</returns>
        internal static Stream GetObjectOrDataStream(IArchivableObject archivableObject, DecompressionInputStream decompressionStream)
        {
            if (archivableObject.Length == 0) 
                return new MemoryStream(0);

            String tempFileName = null;
            Stream objectStream = null;
            try
            {
                //create the stream based on the file size
                if (archivableObject.Length < BackupServer.Instance.ServiceConfig.SpFileMemoryRestoreLimit)
                {
                    try
                    {
                        //the String wrapper paths are too long to use 10MB or larger on a 32-bit system due to address space fragmentation issues
                        if (archivableObject.Length > BackupServiceConstants.SpFileRestoreMemoryFailPointThreshhold)
                        {
                            long fileSize = (Int32)archivableObject.Length / 1048576;
                            using (System.Runtime.MemoryFailPoint failPoint = new System.Runtime.MemoryFailPoint((Int32)fileSize))
                            {
                                objectStream = new MemoryStream((Int32)archivableObject.Length);
                            }
                        }
                        else
                            objectStream = new MemoryStream((Int32)archivableObject.Length);
                    }
                    catch (InsufficientMemoryException)
                    {
                        throw new PBException(String.Format(BackupServiceResources.Exception_InsufficientMemoryToLoadFile, archivableObject.Length));
                    }
                }
                else
                {
                    tempFileName = Path.Combine(
                        BackupServer.Instance.ServiceConfig.SpFileRestoreTempFileDirectory, "temp.pb");
                    Logger.Instance.Debug(String.Format("Temporary restore file for large files: {0}", tempFileName));
                    objectStream = new FileStream(tempFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.None, BackupServiceConstants.FileStreamCacheSize, FileOptions.DeleteOnClose);
                    objectStream.SetLength(archivableObject.Length);
                }

                long readBlock = archivableObject.FileCoordinates.WriteBlock;
                int readBlockPosition = archivableObject.FileCoordinates.WriteBlockPosition;
                while (true)
                {
                    byte[] decompressedData;
                    int decompressedDataLength;
                    long nextReadBlock;
                    int nextReadBlockPosition;

                    decompressionStream.Read(readBlock, readBlockPosition, out decompressedData, out decompressedDataLength, out nextReadBlock, out nextReadBlockPosition);
                    objectStream.Write(decompressedData, 0, decompressedDataLength);

                    if (objectStream.Position == archivableObject.Length) break;

                    readBlock = nextReadBlock;
                    readBlockPosition = nextReadBlockPosition;
                }
                objectStream.Seek(0, SeekOrigin.Begin);
                return objectStream;
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(String.Format("Could not read compressed data for archivable object {0} because of: {1}", archivableObject.Name, ex.Message), ex);
                if (objectStream != null) objectStream.Dispose();
                throw;
            }
            finally
            {
                if (tempFileName != null)
                {
                    try { File.Delete(tempFileName); }
                    catch { }
                }
            }
        }
    }
}
