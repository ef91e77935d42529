// Account helpers the service and shared helpers call.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Melretro.Dorvetro.Shared.Helpers
{
    public static class AuthenticationHelper
    {
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        /// <summary>Logs the account (DOMAIN\user or user) on and returns its identity; no account gives this process's identity.</summary>
        public static WindowsIdentity GetCurrentIdentity(string username, string password)
        {
            if (string.IsNullOrEmpty(username))
                return WindowsIdentity.GetCurrent();
            string domain = ".";
            int slash = username.IndexOf('\\');
            if (slash >= 0)
            {
                domain = username.Substring(0, slash);
                username = username.Substring(slash + 1);
            }
            IntPtr token;
            const int LOGON32_LOGON_NEW_CREDENTIALS = 9, LOGON32_PROVIDER_WINNT50 = 3;
            if (!LogonUser(username, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out token))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            return new WindowsIdentity(token);
        }
    }

    public static class AccountsHelper
    {
        /// <summary>Whether the directory knows the account (it resolves to a security identifier).</summary>
        public static bool IsUserValidInAD(string account)
        {
            try
            {
                new NTAccount(account).Translate(typeof(SecurityIdentifier));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>For each account of the list, whether the directory knows it.</summary>
        public static IDictionary<string, bool> ValidateDomainUsers(IList<string> usersList)
        {
            var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var user in usersList ?? new List<string>())
            {
                result[user] = IsUserValidInAD(user);
            }
            return result;
        }

        /// <summary>Whether the account is a member (directly or through nested groups) of the group "DOMAIN\group".</summary>
        public static bool IsUserMemberOfGroup(string username, string group)
        {
            var groupSid = (SecurityIdentifier)new NTAccount(group).Translate(typeof(SecurityIdentifier));
            var current = WindowsIdentity.GetCurrent();
            bool isCurrentUser = string.Equals(current.Name, username, StringComparison.OrdinalIgnoreCase);
            using (var identity = isCurrentUser ? current : new WindowsIdentity(ToUserPrincipalName(username)))
            {
                return new WindowsPrincipal(identity).IsInRole(groupSid);
            }
        }

        /// <summary>"DOMAIN\user" gives "user@DOMAIN"; other forms are kept.</summary>
        private static string ToUserPrincipalName(string username)
        {
            int slash = username.IndexOf('\\');
            return slash < 0 ? username : username.Substring(slash + 1) + "@" + username.Substring(0, slash);
        }
    }

    /// <summary>Turns alert settings to and from the bytes the repository stores.</summary>
    public static class ByteConversionExtensions
    {
        public static byte[] Convert<T>(this T value)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }

        public static T Convert<T>(this byte[] data)
        {
            using (var stream = new System.IO.MemoryStream(data))
                return (T)new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Deserialize(stream);
        }
    }
}
