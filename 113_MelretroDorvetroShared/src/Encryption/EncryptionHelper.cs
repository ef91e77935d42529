// Encryption of stored secrets (connection strings, database names, credentials), written from its callers.
// Text is protected for the current user through the platform's
// data protection (DPAPI on Windows, Mono's per-user key store elsewhere) and carried as Base64.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Melretro.Dorvetro.Shared.Encryption
{
    public static class EncryptionHelper
    {
        static readonly byte[] entropy = Encoding.UTF8.GetBytes("Melretro.Dorvetro.Shared");

        /// <summary>Encrypts <paramref name="plainText"/>; null stays null.</summary>
        public static string QuickEncrypt(string plainText)
        {
            if (plainText == null)
                return null;
            byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(cipher);
        }

        /// <summary>Decrypts what <see cref="QuickEncrypt"/> made; null or empty gives null.</summary>
        public static string QuickDecrypt(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText))
                return null;
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(encryptedText), entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
    }
}
