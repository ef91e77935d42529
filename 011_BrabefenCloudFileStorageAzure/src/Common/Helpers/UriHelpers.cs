using System;
using System.IO;
using Brabefen.Cloud.FileStorage.Azure.Common.Utilities;

namespace Brabefen.Cloud.FileStorage.Azure.Common.Helpers
{
    public static class UriHelpers
    {
        /// <summary>The last segment of the address's path, unescaped when asked.</summary>
        public static string GetFileName(this Uri uri, bool unescape)
        {
            return Path.GetFileName(uri.GetFileAndDirectoryName(unescape));
        }
    }
}
