/*
 * Opens the per-object archive files and pulls single archived objects back out of them. Each
 * parent object ID maps to a ".pba" file for the data stream and a ".pbo" file for the object
 * stream. For backup, a storage session is borrowed from the engine's pool, an existing file is
 * refused, and the session and write stream are handed to a CompressionOutputStream. For restore,
 * the file is read straight from storage, or, on a network share, first copied in full to a local
 * temp directory. GetObjectOrDataStream follows an object's block coordinates through a
 * DecompressionInputStream, collecting output into a memory or temp-file stream until the object's
 * full length is gathered.
 */
using System;
using System.IO;
using Melretro.IO;
using Melretro.Dorvetro.Service.Backup.Partial.Backup;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Service.Backup.Partial.Restore;
using Melretro.Dorvetro.Shared;
using SInternalPBFile = Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.InternalPBFile;
using Melretro.Dorvetro.Shared.Helpers;

namespace Melretro.Dorvetro.Service.Backup.Partial.Compression
{
    /// <summary>
    /// Single static class to initialize the .pba or .pbo data and object streams
    /// </summary>
    static class CompressedFileHelper
    {
        #region Initialize File Streams

        internal static CompressionOutputStream InitializeFileDataStream(PartialBackupEngine backupEngine, Guid parentObjectId)
        {
            return InitializeCompressedFileStream(backupEngine, parentObjectId, ".pba");
        }

        internal static CompressionOutputStream InitializeFileObjectStream(PartialBackupEngine backupEngine, Guid parentObjectId)
        {
            return InitializeCompressedFileStream(backupEngine, parentObjectId, ".pbo");
        }

        static CompressionOutputStream InitializeCompressedFileStream(PartialBackupEngine backupEngine, Guid parentObjectId, string fileSuffix)
        {
            // The name is the Guid's default string form plus the suffix, placed in the configured
            // backup set directory.
            string fileName = Path.Combine(backupEngine.BackupConfig.BackupSetDirectory, parentObjectId + fileSuffix);

            // The borrowed session is passed into the returned output stream along with the write
            // stream.
            StorageSession storageSession = backupEngine.StorageSessionPool.GetStorageSession();

            if (storageSession.FileExists(fileName))
            {
                throw new PBException(string.Format(Melretro.Dorvetro.Service.Backup.LocalizedStrings.Exception_BackupArchiveFileExists, fileName));
            }

            // Only the bare file name is passed here, while the existence check above used the
            // combined path; the backup config is passed alongside it.
            Stream baseStream = storageSession.ConstructWriteStream(backupEngine.BackupConfig, parentObjectId + fileSuffix, BackupServer.Instance.ServiceConfig.FileOpenNoBuffering, true, 1000);

            return new CompressionOutputStream(backupEngine, storageSession, baseStream);
        }

        internal static DecompressionInputStream InitializeFileDataStream(PartialRestoreEngine restoreEngine, Guid parentObjectId, string backupSetDirectory)
        {
            return InitializeDecompressedFileStream(restoreEngine, parentObjectId, backupSetDirectory, ".pba");
        }

        internal static DecompressionInputStream InitializeFileObjectStream(PartialRestoreEngine restoreEngine, Guid parentObjectId, string backupSetDirectory)
        {
            return InitializeDecompressedFileStream(restoreEngine, parentObjectId, backupSetDirectory, ".pbo");
        }

        static DecompressionInputStream InitializeDecompressedFileStream(PartialRestoreEngine restoreEngine, Guid parentObjectId, string backupSetDirectory, string fileSuffix)
        {
            string fileName = Path.Combine(backupSetDirectory, parentObjectId + fileSuffix);
            Stream baseStream;

            // Restore checks for the file under the caller-supplied backup set directory, not the
            // engine's config.
            if (!restoreEngine.StorageSession.FileExists(fileName))
            {
                throw new PBException(string.Format(LocalizedStrings.Exception_WebFileArchiveDoesNotExist));
            }
            // For anything other than a network share, the storage read stream is wrapped
            // directly, with no local copy.
            if (restoreEngine.StorageSession.StorageType != StorageDevice.NetworkShare)
            {
                baseStream = restoreEngine.StorageSession.ConstructReadStream(fileName);

                return new DecompressionInputStream(restoreEngine, null, baseStream, false);
            }
            // Takes the last segment of the backup set directory, e.g. "sets\Set01" gives "Set01",
            // so each set gets its own subfolder under the temp root.
            string tempParentFolder = Path.GetFileName(backupSetDirectory);
            string fileTempDirectory =Path.Combine(BackupServer.Instance.ServiceConfig.SpFileRestoreTempFileDirectory,tempParentFolder);

            
            if (!Directory.Exists(fileTempDirectory))
            {
                Directory.CreateDirectory(fileTempDirectory);
            }

            string tempFileName = Path.Combine(fileTempDirectory, parentObjectId + fileSuffix);

            // FileMode.Create truncates any earlier copy with the same name, and FileShare.None
            // keeps it exclusive while restore uses it.
            Stream fileStream = new FileStream(tempFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.None);

            try
            {
                using (Stream networkStream = restoreEngine.StorageSession.ConstructReadStream(fileName))
                {
                    // Copies in 65,536-byte chunks; the final Read returns 0, so the last Write
                    // writes nothing and the loop ends.
                    byte[] bufferArray = new byte[32768 * 2];
                    int streamBytes;
                    do
                    {
                        streamBytes = networkStream.Read(bufferArray, 0, bufferArray.Length);
                        fileStream.Write(bufferArray, 0, streamBytes);
                    } while (streamBytes > 0);

                }
            }
            catch
            {
                // On a copy failure the local stream is closed before rethrowing, so the caller
                // never receives a half-copied file.
                fileStream.Dispose();
                throw;
            }
            return new DecompressionInputStream(restoreEngine, null, fileStream, true);

        }

        #endregion


        #region Get Content/Data From Streams

        internal static SInternalPBFile GetInternalPBFileObject(InternalPBFileLocator fileLocator, DecompressionInputStream fileObjectStream)
        {
            // The intermediate stream is disposed once SharedHelper.Convert has produced the
            // object.
            using (Stream internalPBFileObjectStream = GetObjectOrDataStream(fileLocator, fileObjectStream))
            {
                return SharedHelper.Convert<SInternalPBFile>(internalPBFileObjectStream);
            }
        }

        internal static InternalPBListItem GetInternalPBListItemObject(InternalPBListItemLocator listItemLocator, DecompressionInputStream fileObjectStream)
        {
            using (Stream internalPBListItemObjectStream = GetObjectOrDataStream(listItemLocator, fileObjectStream))
            {
                return SharedHelper.Convert<InternalPBListItem>(internalPBListItemObjectStream);
            }
        }

        internal static Stream GetObjectOrDataStream(IArchivableObject archivableObject, DecompressionInputStream decompressionStream)
        {
            // A zero-length object never touches the decompression stream and gets an empty
            // MemoryStream.
            if (archivableObject.Length == 0)
            {
                return new MemoryStream(0);
            }

            string tempFilePath = null;
            Stream stream = null;
            try
            {
                // Objects under the configured limit are buffered in memory; those at or above it
                // go to a temp file.
                if (archivableObject.Length < ContentSPProtectionProvider.ProviderConfig.ServiceConfig.SpFileMemoryRestoreLimit)
                {
                    try
                    {
                        //only attempt memoryfailpoint check for large memorystreams,  >10MB
                        if (archivableObject.Length > 10 * 1024 * 1024)
                        {
                            // MemoryFailPoint takes megabytes, so the length is divided by
                            // 1,048,576 and truncated, e.g. 52,428,800 bytes reserves 50 MB.
                            using (new System.Runtime.MemoryFailPoint((int)archivableObject.Length / (1048576))) //2GB limit
                            {
                                stream = new MemoryStream((int)archivableObject.Length);
                            }
                        }
                        else
                        {
                            stream = new MemoryStream((int)archivableObject.Length);
                        }
                    }
                    catch(InsufficientMemoryException)
                    {
                        // A failed reservation becomes a PBException that reports the object's
                        // length.
                        throw new PBException(string.Format(LocalizedStrings.Exception_InsufficientMemoryToLoadFile,archivableObject.Length));
                    }
                }
                else
                {
                    // Every large object uses the same fixed name "temp.pb", and FileShare.None
                    // lets only one stream hold it open at a time.
                    tempFilePath = Path.Combine(ContentSPProtectionProvider.ProviderConfig.ServiceConfig.SpFileRestoreTempFileDirectory, "temp.pb");
                    Logger.Instance.Verbose(string.Format("Temporary restore file for large files: {0}", tempFilePath));
                    // DeleteOnClose removes the file when the returned stream is closed.
                    stream = new FileStream(tempFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
                    // Preallocates the full length; the position stays at 0, so the writes below
                    // fill the file from the start.
                    stream.SetLength(archivableObject.Length);
                }

                long currentWriteBlock = archivableObject.FileCoordinates.WriteBlock;
                int currentWriteBlockPosition = archivableObject.FileCoordinates.WriteBlockPosition;

                byte[] outputBuffer;
                int outputBufferLength;
                long tempNextWriteBlock;
                int tempNextWriteBlockPosition;
                while (true)
                {
                    // Each call returns one chunk of decompressed bytes plus the block and
                    // position where the next chunk starts.
                    decompressionStream.Read(currentWriteBlock, currentWriteBlockPosition, out outputBuffer, out outputBufferLength, out tempNextWriteBlock, out tempNextWriteBlockPosition);
                    stream.Write(outputBuffer, 0, outputBufferLength);

                    // The loop ends only when the bytes written equal the object length exactly,
                    // e.g. reads of 60,000 and then 40,000 bytes complete a 100,000-byte object in
                    // two passes.
                    if (stream.Position == archivableObject.Length)
                    {
                        break;
                    }
                    currentWriteBlock = tempNextWriteBlock;
                    currentWriteBlockPosition = tempNextWriteBlockPosition;
                }
                // Rewinds so the caller reads from the start.
                stream.Seek(0, SeekOrigin.Begin);

                return stream;
            }
            catch (Exception exception)
            {
                // Logs, closes any partly filled stream and rethrows the original exception.
                Logger.Instance.Debug(string.Format("Could not read compressed data for archivable object {0} because of: {1}", archivableObject.Name, exception.Message), exception);
                if (stream != null)
                {
                    stream.Dispose();
                }
                throw;
            }
            finally
            {
                // Deletion of the temp path is attempted on every exit, and any error from it is
                // swallowed.
                if (tempFilePath != null)
                {
                    try
                    {
                        File.Delete(tempFilePath);
                    }
                    catch
                    { }
                }
            }
        }
        #endregion
    }
}
