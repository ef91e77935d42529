namespace Melretro.Dorvetro.Service.Backup.Helpers
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using Microsoft.Win32.SafeHandles;
    using Logger = Melretro.Dorvetro.Shared.Logger;
    using PBException = Melretro.Dorvetro.Shared.PBException;
    
    /// <summary>
    /// Common helper routines
    /// </summary>
    internal static class FileIOHelper
    {
        /// <summary>
        /// Creates a handle to a file
        /// </summary>
        /// <param name="filename">File path and filename to open</param>
        /// <param name="restore">true if call is made from a restore operation, false otherwise</param>
        /// <param name="lockFile">true to lock the file, false otherwise</param>
        /// <param name="networkFile">true if this is a networked file, false otherwise</param>
        /// <returns>A handle to the file</returns>
        /// <exception cref="System.IO.IOException">Thrown if the file cannot be opened</exception>
        [FileIOPermission(SecurityAction.LinkDemand)]
        internal static SafeFileHandle CreateFileHandle(string filename, bool restore, bool lockFile, bool networkFile)
        {
            // Package option flags
            //      Open an existing file                   FILE_ATTRIBUTE_NORMAL       0x00000080
            //      File data will be read sequentially     FILE_FLAG_SEQUENTIAL_SCAN   0x08000000
            //      File data will not be cached            FILE_FLAG_NO_BUFFERING       0x20000000
            uint flagsAndAttributes = 0;
            flagsAndAttributes |= NativeMethods.FILE_ATTRIBUTE_NORMAL;
            flagsAndAttributes |= NativeMethods.FILE_FLAG_SEQUENTIAL_SCAN;

            if (!restore && !networkFile)
            {
                flagsAndAttributes |= NativeMethods.FILE_FLAG_NO_BUFFERING;
            }
            else
            {
                if (BackupServer.Instance.ServiceConfig != null &&
                    BackupServer.Instance.ServiceConfig.FileReadNoCache)
                {
                    flagsAndAttributes |= NativeMethods.FILE_FLAG_NO_BUFFERING;
                }
            }

            SafeFileHandle fileHandle = NativeMethods.CreateFile(
                                                            filename, 
                                                            (uint)(restore ? NativeMethods.GENERIC_READ
                                                                : NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE), 
                                                            (uint)(lockFile ? NativeMethods.FILE_SHARE_NONE : NativeMethods.FILE_SHARE_READ),
                                                            IntPtr.Zero, 
                                                            (uint)(restore ? NativeMethods.OPEN_EXISTING : NativeMethods.CREATE_ALWAYS), 
                                                            flagsAndAttributes, 
                                                            IntPtr.Zero);
            if (fileHandle.IsInvalid)
            {
                string error = Melretro.Dorvetro.Shared.NativeMethods.GetErrorMessage(Marshal.GetLastWin32Error());
                NativeMethods.CloseHandle(fileHandle);
                throw new IOException(error);
            }

            return fileHandle;
        }

        /// <summary>
        /// Retrieves information about the specified drive
        /// </summary>
        /// <param name="rootPathName">Drive to retrieve info about</param>
        /// <param name="bytesPerSector">Sector size</param>
        [FileIOPermission(SecurityAction.LinkDemand)]
        internal static void GetVolumeDetails(string rootPathName, out int bytesPerSector)
        {
            rootPathName = rootPathName + System.IO.Path.DirectorySeparatorChar;
            int sectorsPerCluster, freeClusters, numClusters;
            bool ret = NativeMethods.GetDiskFreeSpace(rootPathName, out sectorsPerCluster, out bytesPerSector,
                                                  out freeClusters, out numClusters);
            int lastError = Marshal.GetLastWin32Error();
            Logger.Instance.Debug(string.Format("GetFreeDiskSpace() on path {0} reports bytes per sector = {1}",
                                                rootPathName, bytesPerSector));
            if (!ret)
            {
                throw new PBException(string.Format(
                            BackupServiceResources.Exception_GetDiskFreeSpace,
                            rootPathName,
                            Melretro.Dorvetro.Shared.NativeMethods.GetErrorMessage(lastError)));
            }
        }

        /// <summary>
        /// Retrieves information about the specified drive
        /// </summary>
        /// <param name="rootPathName">Drive to retrieve info about</param>
        /// <param name="freeBytesAvail">Number of bytes available to the caller</param>
        /// <param name="totalNumOfBytes">Total number of bytes</param>
        /// <param name="totalNumOfFreeBytes">Total number of free bytes</param>
        [FileIOPermission(SecurityAction.LinkDemand)]
        internal static void GetFreeSpaceEx(string rootPathName, out ulong freeBytesAvail, out ulong totalNumOfBytes, out ulong totalNumOfFreeBytes)
        {
            if (!rootPathName.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                rootPathName = rootPathName + System.IO.Path.DirectorySeparatorChar;
            }           

            bool ret = NativeMethods.GetDiskFreeSpaceEx(rootPathName,
                    out freeBytesAvail, out totalNumOfBytes, out totalNumOfFreeBytes);        

            if (!ret)
            {
                int lastError = Marshal.GetLastWin32Error();
                throw new PBException(string.Format(
                                                    BackupServiceResources.Exception_GetDiskFreeSpace, 
                                                    rootPathName,
                                                    Melretro.Dorvetro.Shared.NativeMethods.GetErrorMessage(lastError)));                
            }            
        }

        /// <summary>
        /// Returns true if the network file is UNC path, or a drive that was mapped to a remote share
        /// Returns false if the network file is on a local drive.
        /// Throws an exception if the root passed in is not a valid drive
        /// </summary>
        /// <param name="filename">file to be created on local/network drive</param>
        /// <returns>return true if file is on a network drive</returns>
        internal static bool IsNetworkFile(string filename)
        {
            // test for UNC path first
            if (filename != null && filename.StartsWith(@"\\"))
            {
                // UNC path
                Logger.Instance.Debug(string.Format("Backup archive file {0} is on a UNC path", filename));
                return true;
            }
            
            // test for mapped drive
            if (FileIOHelper.NetworkDriveNonUNC(filename))
            {
                Logger.Instance.Debug(string.Format(
                    "Backup archive file {0} is on a network drive (non-UNC)", filename));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true if the network file is UNC path, or a drive that was mapped to a remote share
        /// Returns false if the network file is on a local drive.
        /// Throws an exception if the root passed in is not a valid drive
        /// </summary>
        /// <param name="filename">file to be created on local/network drive</param>
        /// <returns>return true if file is on a network drive</returns>
        private static bool NetworkDriveNonUNC(string filename)
        {
            // get the root drive from filename (length of root is 3 if C: is root + \)
            string root = Path.GetPathRoot(filename);

            switch (root)
            {
                case @"\":
                    throw new PBException("Invalid drive root.  The path for a backup archive file must be specified as an absolute path.");
            }

            // test drive type
            DriveInfo drive = new DriveInfo(root);
            Logger.Instance.Debug(string.Format("Drive type for root {0} is {1}", drive.RootDirectory, drive.DriveType));
            if (drive.DriveType == DriveType.Network)
            {
                return true;
            }

            if (drive.DriveType == DriveType.CDRom || drive.DriveType == DriveType.Unknown)
            {
                // we can't support read/write on CD roms and drives of unknown type
                throw new PBException(string.Format("Drive {0} not supported for read/write operations", drive.RootDirectory));
            }

            // default to root drive not mapped to a share
            return false;
        }

        /// <summary>
        /// Reads until count bytes arrived or the stream ends; returns the bytes read.
        /// </summary>
        /// <param name="stream">Stream to read from</param>
        /// <param name="buffer">Buffer to fill</param>
        /// <param name="offset">Offset in the buffer of the first byte to fill</param>
        /// <param name="count">Number of bytes wanted</param>
        /// <returns>The number of bytes read, less than count only if the stream ended</returns>
        internal static int ReadUpTo(Stream stream, byte[] buffer, int offset, int count)
        {
            int total = 0, read;
            while (total < count && (read = stream.Read(buffer, offset + total, count - total)) > 0)
                total += read;
            return total;
        }
    }
}
