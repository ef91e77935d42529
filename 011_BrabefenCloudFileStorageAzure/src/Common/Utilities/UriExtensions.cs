using System;

namespace Brabefen.Cloud.FileStorage.Azure.Common.Utilities
{
    public static class UriExtensions
    {
        /// <summary>The path of the address without its query, unescaped when asked.</summary>
        public static string GetFileAndDirectoryName(this Uri uri, bool unescape)
        {
            return unescape ? Uri.UnescapeDataString(uri.AbsolutePath) : uri.AbsolutePath;
        }
    }
}
