/*
 * Encrypts and decrypts byte arrays, strings and streams with AES in CBC mode, using a key and IV
 * derived from a salt and secret with PBKDF2. The constructor sets up the algorithm state once,
 * and each Encryption or Decryption call builds a fresh transform from it, so one instance can be
 * reused. String encryption returns the Base64 of the UTF-8 bytes, and string decryption takes
 * that Base64 back. The IV comes from the same derivation, so equal input under the same salt and
 * secret always gives equal ciphertext.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics.CodeAnalysis;

namespace Brabefen.ContentAnalysis.Utility
{
    public class Aes256
    {
        public RijndaelManaged Aes256Object { get; set; }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public Aes256(string salt, string secret)
        {
            Aes256Object = new RijndaelManaged
            {
                KeySize = 256,
                BlockSize = 128
            };

            var key = new Rfc2898DeriveBytes(secret, Encoding.ASCII.GetBytes(salt));
            // The key is taken first (32 bytes for 256 bits), then the IV continues the same
            // derived byte stream (16 bytes); swapping these two calls changes both values and
            // breaks decryption of existing data.
            Aes256Object.Key = key.GetBytes(Aes256Object.KeySize / 8);
            Aes256Object.IV = key.GetBytes(Aes256Object.BlockSize / 8);
            Aes256Object.Mode = CipherMode.CBC;
        }

        public byte[] Encryption(byte[] toBeEncrypted)
        {
            using (var ms = new MemoryStream())
            {
                ICryptoTransform encryptor = Aes256Object.CreateEncryptor();

                using (var inputStream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    inputStream.Write(toBeEncrypted, 0, toBeEncrypted.Length);
                    // Closing flushes the final padded block into ms; MemoryStream.ToArray still
                    // works after the stream is closed.
                    inputStream.Close();
                }

                return ms.ToArray();
            }
        }

        public string Encryption(string plainText)
        {
            return Convert.ToBase64String(Encryption(Encoding.UTF8.GetBytes(plainText)));
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public Stream Encryption(Stream inputStream)
        {
            var outputStream = new MemoryStream();
            // The input must be seekable; it is rewound so the whole stream is encrypted even if
            // it was read before. The returned stream is positioned at 0 and belongs to the
            // caller.
            inputStream.Position = 0;

            ICryptoTransform encryptor = Aes256Object.CreateEncryptor();
            var cryptoStream = new CryptoStream(outputStream, encryptor, CryptoStreamMode.Write);

            inputStream.CopyTo(cryptoStream);
            cryptoStream.FlushFinalBlock();

            outputStream.Position = 0;
            return outputStream;
        }

        public string Decryption(byte[] toBeDecrypted)
        {
            using (var ms = new MemoryStream(toBeDecrypted))
            {
                ICryptoTransform decryptor = Aes256Object.CreateDecryptor();

                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                {
                    using (var reader = new StreamReader(cs))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Expects Base64 ciphertext such as Encryption(string) returns; text that is not valid
        /// Base64 throws FormatException.
        /// </summary>
        public string Decryption(string plainText)
        {
            return Decryption(Convert.FromBase64String(plainText));
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public Stream Decryption(Stream inputStream)
        {
            inputStream.Position = 0;

            ICryptoTransform decryptor = Aes256Object.CreateDecryptor();
            var cryptoStream = new CryptoStream(inputStream, decryptor, CryptoStreamMode.Read);
            Stream outputStream = new MemoryStream();

            cryptoStream.CopyTo(outputStream);
            outputStream.Position = 0;
            return outputStream;
        }
    }
}
