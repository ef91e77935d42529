using System;

namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    /// <summary>The account of a storage address: the host's first label (https://{account}.blob.core.windows.net/), or at an
    /// IP address, where the storage emulator answers path-style (http://127.0.0.1:10000/{account}/), the path's first segment.</summary>
    internal static class StorageAccount
    {
        public static bool IsPathStyle(Uri uri) => uri.HostNameType != UriHostNameType.Dns;

        public static string Name(Uri uri) => IsPathStyle(uri) ? uri.AbsolutePath.TrimStart('/').Split('/')[0] : uri.Host.Substring(0, uri.Host.IndexOf("."));
    }
}
