using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Brabefen.Utilities
{
    /// <summary>Protects saved passwords with the platform's data protection, bound to the user or the machine.</summary>
    public static class Cryptography
    {
        public enum ProtectionScope
        {
            CurrentUser,
            LocalMachine
        }

        public static string EncryptText(SecureString text, ProtectionScope scope, byte[] entropy)
        {
            byte[] data = Encoding.UTF8.GetBytes(text.ToInsecureString());
            return Convert.ToBase64String(ProtectedData.Protect(data, entropy, ToScope(scope)));
        }

        public static SecureString DecryptText(string encrypted, ProtectionScope scope, byte[] entropy)
        {
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), entropy, ToScope(scope));
            return Encoding.UTF8.GetString(data).ToSecureString();
        }

        private static DataProtectionScope ToScope(ProtectionScope scope)
        {
            return scope == ProtectionScope.CurrentUser ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine;
        }
    }
}
