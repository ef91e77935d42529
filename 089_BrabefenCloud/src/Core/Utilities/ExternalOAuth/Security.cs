/*
 * Reversible string encryption for stored values: EncryptMessage turns text into an ENC:-prefixed
 * Base64 string with Triple DES, and DecryptMessage strips the prefix and reverses the process.
 * Both build the cipher the same way from the same static passphrase and IV, so their settings
 * must change together or existing values stop decrypting. Values without the prefix pass through
 * DecryptMessage unchanged, so plain and encrypted values can be stored side by side.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Brabefen.Cloud.Core.Utilities.ExternalOAuth
{
    /// <summary>
    /// Provides security utilities.
    /// </summary>
    internal static class Security
    {
        /// <summary>
        /// The encryption password.
        /// </summary>
        private static string ENCRYPTION_PASSWORD = "{ENCRYPTION_PASSWORD_PLACEHOLDER}";

        /// <summary>
        /// The encryption denoter.
        /// </summary>
        private static string ENCRYPTION_DENOTER = "ENC:";

        /// <summary>
        /// Encrypts the message using the passphrase. Returns the encrypted
        /// message as Base64.
        /// </summary>
        /// <param name="plainMessage">
        /// The plain message.
        /// </param>
        /// <returns>
        /// Returns the encrypted message as Base64.
        /// </returns>
        public static string EncryptMessage(string plainMessage)
        {
            var retVal = string.Empty;
            CryptoStream objCryptoStream = null;
            try
            {
                // Null, empty and already-prefixed input is returned unchanged, so encrypting
                // twice gives the same result as encrypting once.
                if (plainMessage != null && plainMessage.Length > 0 && !plainMessage.StartsWith(ENCRYPTION_DENOTER))
                {
                    using (TripleDESCryptoServiceProvider objTripleDes = new TripleDESCryptoServiceProvider())
                    {
                        objTripleDes.IV = new byte[8];

                        using (PasswordDeriveBytes pdb = new PasswordDeriveBytes(ENCRYPTION_PASSWORD, new byte[0]))
                        {
                            // The derived key is 128 bits, which Triple DES accepts as a 16-byte
                            // key; DecryptMessage makes the same call so both sides get the same
                            // key.
                            objTripleDes.Key = pdb.CryptDeriveKey("RC2", "MD5", 128, new byte[8]);
                        }

                        // The capacity is only a starting size; the stream grows as the ciphertext
                        // is written.
                        using (MemoryStream objMemoryStream = new MemoryStream(plainMessage.Length * 2))
                        {
                            objCryptoStream = new CryptoStream(
                                objMemoryStream,
                                objTripleDes.CreateEncryptor(),
                                CryptoStreamMode.Write);

                            byte[] bytSrc = Encoding.UTF8.GetBytes(plainMessage);

                            objCryptoStream.Write(bytSrc, 0, bytSrc.Length);
                            // FlushFinalBlock writes the padded final block; reading the stream
                            // before it would lose the end of the ciphertext.
                            objCryptoStream.FlushFinalBlock();

                            byte[] bytDest = new byte[objMemoryStream.Length];
                            objMemoryStream.Position = 0;
                            objMemoryStream.Read(bytDest, 0, (int)objMemoryStream.Length);

                            retVal = ENCRYPTION_DENOTER + Convert.ToBase64String(bytDest);
                        }
                    }
                }
                else
                {
                    retVal = plainMessage;
                }
            }
            finally
            {
                // The crypto stream is declared outside the try so it is closed even when
                // encryption throws.
                if (objCryptoStream != null)
                {
                    objCryptoStream.Close();
                    objCryptoStream.Dispose();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Decrypts the encrypted message contained in the Base64 parameter.
        /// </summary>
        /// <param name="encryptedBase64">
        /// The encrypted message as Base64.
        /// </param>
        /// <returns>
        /// The plain text message.
        /// </returns>
        internal static string DecryptMessage(string encryptedBase64)
        {
            var retVal = string.Empty;
            CryptoStream objCryptoStream = null;

            try
            {
                // Only strings that contain the prefix and are longer than its four characters are
                // decrypted.
                if (encryptedBase64.IndexOf(ENCRYPTION_DENOTER) > -1 && encryptedBase64 != null && encryptedBase64.Length > 4)
                {
                    // Replace removes every occurrence of ENC:, not only the leading one, before
                    // Base64 decoding; invalid Base64 then throws FormatException.
                    encryptedBase64 = encryptedBase64.Replace(ENCRYPTION_DENOTER, "");

                    using (TripleDESCryptoServiceProvider objTripleDes = new TripleDESCryptoServiceProvider())
                    {
                        objTripleDes.IV = new byte[8];

                        using (PasswordDeriveBytes pdb = new PasswordDeriveBytes(ENCRYPTION_PASSWORD, new byte[0]))
                        {
                            objTripleDes.Key = pdb.CryptDeriveKey("RC2", "MD5", 128, new byte[8]);
                        }

                        byte[] bytSrc = Convert.FromBase64String(encryptedBase64);

                        // Decryption writes through the crypto stream into this buffer, and the
                        // bytes are decoded as UTF-8, the encoding EncryptMessage used.
                        using (MemoryStream objMemoryStream = new MemoryStream(encryptedBase64.Length))
                        {
                            objCryptoStream = new CryptoStream(
                                objMemoryStream,
                                objTripleDes.CreateDecryptor(),
                                CryptoStreamMode.Write);

                            objCryptoStream.Write(bytSrc, 0, bytSrc.Length);
                            objCryptoStream.FlushFinalBlock();

                            byte[] bytDest = new byte[objMemoryStream.Length];
                            objMemoryStream.Position = 0;
                            objMemoryStream.Read(bytDest, 0, (int)objMemoryStream.Length);

                            retVal = Encoding.UTF8.GetString(bytDest);
                        }
                    }
                }
                else
                {
                    // A bare ENC: decrypts to empty text; any other value, such as an unencrypted
                    // token, is returned as it was.
                    if (encryptedBase64 == ENCRYPTION_DENOTER)
                    {
                        retVal = string.Empty;
                    }
                    else
                    {
                        retVal = encryptedBase64;
                    }
                }
            }
            finally
            {
                if (objCryptoStream != null)
                {
                    objCryptoStream.Close();
                    objCryptoStream.Dispose();
                }
            }
            return retVal;
        }
    }
}
