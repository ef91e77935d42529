// Melretro.IO's storage helpers: listings through a storage session.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melretro.IO
{
    public static class Helpers
    {
        /// <summary>Names (not paths) of the directories directly under the directory.</summary>
        public static List<string> GetSubdirectories(StorageSession storageSession, string directory)
        {
            return Directory.GetDirectories(directory).Select(Path.GetFileName).ToList();
        }

        /// <summary>Copies a file out of storage as it is (no decompression), replacing the destination.</summary>
        public static void SimpleFileCopyRestore(StorageSession storageSession, string sourceFilePath, string destinationFilePath, int bufferSize)
        {
            using (Stream source = storageSession.ConstructReadStream(sourceFilePath))
            using (Stream destination = System.IO.File.Create(destinationFilePath))
                source.CopyTo(destination, bufferSize > 0 ? bufferSize : 81920);
        }

        /// <summary>Names (not paths) of the files directly in the directory.</summary>
        public static List<string> GetFilesInDirectory(StorageSession storageSession, string directory)
        {
            return Directory.GetFiles(directory).Select(Path.GetFileName).ToList();
        }
    }
}
