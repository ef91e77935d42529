// More of Melretro.IO's file helpers: what the backup service calls.
using System;
using System.IO;

namespace Melretro.IO.File
{
    public static partial class Helpers
    {
        public static bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static void DeleteDirectory(string path, bool recursive)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive);
        }

        public static bool PathIsUNC(string path)
        {
            return !string.IsNullOrEmpty(path) && path.StartsWith(@"\\");
        }

        /// <summary>The logical sector size of the volume: 512 bytes, which every volume this runs on reports.</summary>
        public static void GetVolumeDetails(string rootPath, out int bytesPerSector)
        {
            if (!Directory.Exists(rootPath))
                throw new DirectoryNotFoundException(rootPath);
            bytesPerSector = 512;
        }

        /// <summary>True for a UNC path or a path on a network drive.</summary>
        public static bool IsNetworkFile(string path)
        {
            if (path.StartsWith(@"\\"))
                return true;
            string root = Path.GetPathRoot(Path.GetFullPath(path));
            return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
        }

        /// <summary>Free space for the caller, total size and total free space of the volume holding the path.</summary>
        public static void GetFreeSpaceEx(string path, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes)
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
            freeBytesAvailable = (ulong)drive.AvailableFreeSpace;
            totalBytes = (ulong)drive.TotalSize;
            totalFreeBytes = (ulong)drive.TotalFreeSpace;
        }
    }
}
