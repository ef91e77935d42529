using System;
using System.Security.Cryptography;
using System.Text;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// The user id of a Windows-authenticated user, for the services' WinUserContextProvider: the MD5 hash of the
    /// upper-cased user name, so that the same user has the same id on every read and in every service.
    /// </summary>
    public static class WindowsUserIds
    {
        public static Guid FromUserName(string userName)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(userName.ToUpperInvariant())));
            }
        }
    }
}
