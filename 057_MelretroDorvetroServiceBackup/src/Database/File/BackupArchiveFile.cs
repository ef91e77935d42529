/*
 * Creates or opens a backup archive file on disk and handles the backup set header at its start.
 * For backup the file must not already exist. A BackupSetHeader describing the operation is
 * serialized and padded to a sector boundary, and the stream is left at its end, where block data
 * follows. For restore the header is deserialized through a binder that limits which types may
 * appear, and its GUID is checked against the requested backup set. Its settings are then copied
 * into the restore configuration, and the stream is positioned at the data start. The static Open
 * methods close the archive if opening fails, and DataStream stays null for storage types other
 * than disk.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Melretro.Dorvetro.Service.Backup.Helpers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Database.File;

namespace Melretro.Dorvetro.Service.Backup.Database.File
{
    internal sealed class BackupArchiveFile : IDisposable
    {
        /// <summary>
        /// Buffer size passed to each FileStream.
        /// </summary>
        private const int DefaultBufferLength = 65536;

        /// <summary>
        /// Starts as Disk and is replaced by the configured type when an Open method runs;
        /// DeleteBackupArchiveFiles deletes the file only if it is Disk.
        /// </summary>
        private StorageDevice storageType;

        private Stream baseStream;

        private readonly string filename;

        private readonly BinaryFormatter binaryFormatter = new BinaryFormatter { Binder = new BackupSetHeaderBinder() };

        /// <summary>
        /// Limits deserialization to any type from the assembly that defines BackupSetHeader, plus
        /// a fixed set of core-library types: primitives, enums, string, Guid, DateTime, TimeSpan,
        /// decimal and ArrayList. Any other type, or a name that does not resolve, throws
        /// SerializationException, which OpenForRestoreFromDisk wraps in a PBException.
        /// </summary>
        private sealed class BackupSetHeaderBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Compares simple assembly names only, so the version and public key token in the
                // stored name are ignored.
                var name = new AssemblyName(assemblyName).Name;
                Type type = null;
                if (name == typeof(BackupSetHeader).Assembly.GetName().Name)
                {
                    type = typeof(BackupSetHeader).Assembly.GetType(typeName);
                }
                else if (name == typeof(object).Assembly.GetName().Name)
                {
                    type = typeof(object).Assembly.GetType(typeName);
                    if (type != null && !(type.IsPrimitive || type.IsEnum || type == typeof(string) ||
                                          type == typeof(Guid) || type == typeof(DateTime) ||
                                          type == typeof(TimeSpan) || type == typeof(decimal) ||
                                          type == typeof(System.Collections.ArrayList)))
                    {
                        type = null;
                    }
                }
                if (type == null)
                {
                    throw new SerializationException("Unexpected type in backup set header: " + typeName);
                }
                return type;
            }
        }

        private BackupSetHeader backupSetHeader;

        /// <summary>
        /// Set from FileIOHelper.IsNetworkFile and passed to CreateFileHandle.
        /// </summary>
        private bool networkFile;

        private bool disposed;

        internal Stream DataStream
        {
            get { return baseStream; }
        }

        internal string Filename { get { return filename; } }

        internal BackupArchiveFile(string filename)
        {
            storageType = StorageDevice.Disk;
            this.filename = filename;
        }

        /// <summary>
        /// If opening throws, the stream, if any, is closed before the exception is rethrown.
        /// </summary>
        internal static BackupArchiveFile OpenBackupArchiveForBackup(InternalDatabaseOperationConfig backupConfig)
        {
            var backupArchive = new BackupArchiveFile(backupConfig.BackupFilename);

            try
            {
                backupArchive.OpenForBackup(backupConfig);
            }
            catch
            {
                CloseBackupArchive(backupArchive);
                throw;
            }

            return backupArchive;
        }

        internal static BackupArchiveFile OpenBackupArchiveForRestore(InternalDatabaseRestoreOperationConfig restoreConfig)
        {
            var backupArchive = new BackupArchiveFile(restoreConfig.BackupFilename);

            try
            {
                backupArchive.OpenForRestore(restoreConfig);
            }
            catch
            {
                CloseBackupArchive(backupArchive);
                throw;
            }

            return backupArchive;
        }

        /// <summary>
        /// Closes only the data stream; a null archive, or one with no stream, is ignored. The
        /// disposed flag is not set here.
        /// </summary>
        internal static void CloseBackupArchive(BackupArchiveFile backupArchive)
        {
            if (backupArchive != null && backupArchive.DataStream != null)
            {
                backupArchive.DataStream.Close();
            }
        }

        /// <summary>
        /// Nothing is done for a null archive or when the storageType argument is Streaming. The
        /// file is deleted only when the archive itself was opened for disk. If closing or deleting
        /// raises IOException, closing is retried and then the stream is disposed, and any
        /// exception from that last step is logged and swallowed. The file is not deleted on that
        /// path.
        /// </summary>
        internal static void DeleteBackupArchiveFiles(StorageDevice storageType, BackupArchiveFile backupArchive)
        {
            if (backupArchive == null)
            {
                return;
            }

            if (storageType == StorageDevice.Streaming)
                return;

            try
            {
                CloseBackupArchive(backupArchive);

                if (backupArchive.storageType == StorageDevice.Disk)
                {
                    System.IO.File.Delete(backupArchive.Filename);
                }
            }
            catch (IOException)
            {
                try
                {
                    CloseBackupArchive(backupArchive);
                }
                catch (IOException)
                {
                    try
                    {
                        if (backupArchive.DataStream != null)
                        {
                            backupArchive.DataStream.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(ex);
                    }
                }
            }
        }

        private void OpenForBackup(InternalDatabaseOperationConfig backupConfig)
        {
            storageType = backupConfig.StorageType;

            // Only disk targets open a stream; for any other storage type baseStream stays null.
            if (backupConfig.StorageType == StorageDevice.Disk)
            {
                OpenForBackupToDisk(backupConfig);
            }
        }

        private void OpenForBackupToDisk(InternalDatabaseOperationConfig backupConfig)
        {
            try
            {
                AuthenticationHelper.InitWNet(filename);

                int bytesPerSector;
                FileIOHelper.GetVolumeDetails(Path.GetPathRoot(filename), out bytesPerSector);
                // The sector size is written back into backupConfig, where it is stored in the
                // header and drives the sector padding below.
                backupConfig.BytesPerSector = bytesPerSector;
                
                // An existing file is never overwritten: this check throws before any handle is
                // created.
                if (System.IO.File.Exists(filename))
                {
                    throw new PBException(string.Format(BackupServiceResources.Exception_BackupArchiveFileExists, filename));
                }

                networkFile = FileIOHelper.IsNetworkFile(filename);

                if (!Directory.Exists(Path.GetDirectoryName(filename)))
                {
                    throw new PBException(string.Format(BackupServiceResources.Exception_DirectoryDoesNotExist, Path.GetDirectoryName(filename)));
                }

                var backupFileHandle = FileIOHelper.CreateFileHandle(filename, false, true, networkFile);
                baseStream = new FileStream(backupFileHandle, FileAccess.ReadWrite, DefaultBufferLength,
                                    false);

                // StartPosition records the stream length at the moment the header is built.
                backupSetHeader = new BackupSetHeader
                {
                    StartTime = DateTime.UtcNow,
                    OperationBackupSetGuid = backupConfig.OperationBackupSetGuid,
                    ServerInstanceName = backupConfig.CompleteServerInstanceName,
                    SqlServerVersionMajor = backupConfig.SqlServerVersionMajor,
                    Database = backupConfig.DatabaseName,
                    DatabaseSize = backupConfig.DatabaseSize,
                    BackupSetName = backupConfig.BackupSetName,
                    BackupSetDescription = backupConfig.BackupSetDescription,
                    DatabaseBackupType = backupConfig.DatabaseBackupType,
                    VdiTransferBlockSize = backupConfig.VdiTransferBlockSize,
                    VdiMaxTransferSize = backupConfig.VdiMaxTransferSize,
                    BytesPerSector = backupConfig.BytesPerSector,
                    StartPosition = baseStream.Length,
                    NumberOfVirtualDevices = backupConfig.NumberOfVirtualDevices,
                    WriteBlockSize = backupConfig.WriteBlockSize
                };

                // A first pass with a null stream produces a byte count without writing anything.
                // That count is added to the current position to give DataStartPosition before the
                // real write.
                var bytesPaddedToSectorBoundary = BackupServiceHelper.SerializeToSectorBoundary(binaryFormatter, null,
                                                                                     backupSetHeader,
                                                                                     backupConfig.BytesPerSector);

                // Must be set before the second serialization because DataStartPosition is part of
                // the header that restore reads back and seeks to.
                backupSetHeader.DataStartPosition = baseStream.Position + bytesPaddedToSectorBoundary;

                BackupServiceHelper.SerializeToSectorBoundary(binaryFormatter, baseStream, backupSetHeader,
                                                              backupConfig.BytesPerSector);
                // Seeks to the end so block data is appended after the padded header, then flushes
                // the header before any data is written.
                baseStream.Seek(0, SeekOrigin.End);
                baseStream.Flush();
            }
            catch
            {
                // Closes the half-opened stream before rethrowing, so a failed open holds no
                // handle.
                if (baseStream != null)
                {
                    baseStream.Close();
                }
                throw;
            }

        }

        private void OpenForRestore(InternalDatabaseRestoreOperationConfig restoreConfig)
        {
            storageType = restoreConfig.StorageType;

            if (restoreConfig.StorageType == StorageDevice.Disk)
            {
                OpenForRestoreFromDisk(restoreConfig);
            }
        }

        private void OpenForRestoreFromDisk(InternalDatabaseRestoreOperationConfig restoreConfig)
        {
            AuthenticationHelper.InitWNet(filename);

            networkFile = FileIOHelper.IsNetworkFile(filename);

            var backupFileHandle = FileIOHelper.CreateFileHandle(filename, true, false, networkFile);
            // Opened for reading only.
            baseStream = new FileStream(backupFileHandle, FileAccess.Read, DefaultBufferLength, false);

            try
            {
                // The header is read from where the new stream starts, through the limiting
                // binder. Any failure, including an unexpected type, becomes a PBException that
                // carries the original as its inner exception.
                backupSetHeader = (BackupSetHeader)binaryFormatter.Deserialize(baseStream);
            }
            catch (Exception ex)
            {
                throw new PBException(SharedResources.Exception_CannotReadBackupSetHeader, ex);
            }

            // A file whose header names a different backup set is rejected before restoreConfig is
            // changed.
            if (!restoreConfig.OperationBackupSetGuid.Equals(backupSetHeader.OperationBackupSetGuid))
            {
                throw new PBException(string.Format(BackupServiceResources.Exception_GuidsDoNotMatch, filename));
            }

            // Header values replace whatever the caller put in restoreConfig, so the restore uses
            // the device count and sizes the backup was written with.
            restoreConfig.NumberOfVirtualDevices = backupSetHeader.NumberOfVirtualDevices;
            restoreConfig.VdiTransferBlockSize = backupSetHeader.VdiTransferBlockSize;
            restoreConfig.VdiMaxTransferSize = backupSetHeader.VdiMaxTransferSize;
            restoreConfig.BytesPerSector = backupSetHeader.BytesPerSector;
            restoreConfig.DatabaseBackupType = backupSetHeader.DatabaseBackupType;
            restoreConfig.SourceSqlServerVersionMajor = backupSetHeader.SqlServerVersionMajor;
            restoreConfig.DatabaseSize = backupSetHeader.DatabaseSize;
            restoreConfig.WriteBlockSize = backupSetHeader.WriteBlockSize;

            // Skips the sector padding after the header, so reading starts at the first block
            // header.
            baseStream.Seek(backupSetHeader.DataStartPosition, SeekOrigin.Begin);
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the stream only on explicit disposal, and the finalizer path touches no managed
        /// objects. Repeated calls do nothing further.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (baseStream != null)
                    {
                        baseStream.Close();
                    }
                }
            }
            disposed = true;
        }

        ~BackupArchiveFile()
        {
            Dispose(false);
        }

        #endregion

        #region public

        /// <summary>
        /// Alias for Dispose.
        /// </summary>
        public void Close()
        {
            Dispose();
        }

        #endregion
    }
}
