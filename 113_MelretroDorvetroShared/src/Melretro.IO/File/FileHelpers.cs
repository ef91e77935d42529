// File helpers of Melretro.IO; from the callers.
namespace Melretro.IO.File
{
    public static partial class Helpers
    {
        /// <summary>A path longer than MAX_PATH in the \\?\ form Windows file calls accept.</summary>
        public static string ConvertLongFilename(string path)
        {
            if (path.StartsWith(@"\\?\") || System.IO.Path.DirectorySeparatorChar == '/')
                return path;
            return path.StartsWith(@"\\") ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
        }

        public static bool FileExists(string path)
        {
            return System.IO.File.Exists(path);
        }

        public static void DeleteFile(string path)
        {
            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);
        }
    }
}
