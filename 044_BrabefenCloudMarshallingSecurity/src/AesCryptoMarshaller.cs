/*
 * Encrypts and decrypts streams with AES, using a key taken from a shared secret string.
 * WriteAsync puts the IV that the AES object generates at the front of a stream from the provider,
 * followed by the ciphertext. ReadAsync reads that IV back from the front of the content and
 * decrypts the rest into another provider stream. Both methods return their stream rewound to
 * position zero. The constructor checks and copies the key once, and both directions share it.
 */
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace Brabefen.Cloud.Marshalling.Security
{
    public class AesCryptoMarshaller : IMarshaller
    {

        private readonly IStreamProvider _streamProvider;
        /// <summary>
        /// Raw UTF-8 bytes of the secret, exactly 16, 24 or 32 bytes long.
        /// </summary>
        private readonly byte[] _key;
        private const string DESCRIPTOR = "crypto";
        const int BUFFERSIZE = 4096;

        /// <summary>
        /// A null or empty secret throws InvalidOperationException. A secret whose UTF-8 form is
        /// not 16, 24 or 32 bytes throws ArgumentOutOfRangeException from GetKey.
        /// </summary>
        public AesCryptoMarshaller(IStreamProvider streamProvider, String secret)
        {
            Guard.ArgumentNotNull(streamProvider, "streamProvider");
            _streamProvider = streamProvider;

            if (string.IsNullOrEmpty(secret))
            {
                throw new InvalidOperationException("Cannot use AES encryption marshaller without providing a shared secret value.  The required shared secret value was not found. ");
            }

            _key = GetKey(secret);
        }


        public async Task<Stream> ReadAsync(System.IO.Stream content, CancellationToken token)
        {
            Guard.ArgumentNotNull(content, "content");
            
            // The caller owns this stream on success; the catch below disposes it if decryption
            // fails.
            Stream ret = await _streamProvider.GetStreamAsync(token).ConfigureAwait(continueOnCapturedContext: false);
            Stream from = content;

            try
            {
                using (var myAes = new AesCryptoServiceProvider())
                {
                    myAes.KeySize = 256;

                    // assume the iv was prepended.
                    byte[] iv = new byte[myAes.BlockSize / 8];
                    // Read may return fewer bytes than asked, so this loops until the IV
                    // (BlockSize 128 / 8 = 16 bytes) is full. Content shorter than that ends in
                    // EndOfStreamException.
                    int ivRead = 0;
                    while (ivRead < iv.Length)
                    {
                        int n = from.Read(iv, ivRead, iv.Length - ivRead);
                        if (n == 0)
                        {
                            throw new EndOfStreamException("The content ended before the initialization vector was read.");
                        }
                        ivRead += n;
                    }
                    myAes.IV = iv;

                    myAes.Key = _key;

                    using (CryptoStream crypto = new CryptoStream(from, myAes.CreateDecryptor(), CryptoStreamMode.Read))
                    {
                        await crypto.CopyToAsync(ret, BUFFERSIZE, token).ConfigureAwait(continueOnCapturedContext: false);
                        crypto.Close();
                    }

                    // Rewound so the caller reads the plaintext from its start.
                    ret.Seek(0, SeekOrigin.Begin);
                }
            }
            catch
            {
                ret.Dispose();
                throw;
            }
            return ret;
        }




        public async Task<Stream> WriteAsync(System.IO.Stream content, CancellationToken token)
        {
            Guard.ArgumentNotNull(content, "content");
            
            Stream from = content;
            Stream ret = await _streamProvider.GetStreamAsync(token).ConfigureAwait(continueOnCapturedContext: false);

            using (var myAes = new AesCryptoServiceProvider())
            {

                myAes.Key = _key;

                //write iv to stream
                byte[] iv = new byte[myAes.BlockSize / 8];
                // Reading IV yields the value the encryptor below will use, so the prefix matches
                // what ReadAsync expects.
                myAes.IV.CopyTo(iv, 0);
                ret.Write(iv, 0, iv.Length);

                //hack see http://msdn.microsoft.com/en-us/library/system.security.cryptography.cryptostream(v=vs.85).aspx
                Stream temp = await _streamProvider.GetStreamAsync(token).ConfigureAwait(continueOnCapturedContext: false);

                using (CryptoStream crypto = new CryptoStream(temp, myAes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    await from.CopyToAsync(crypto, BUFFERSIZE, token).ConfigureAwait(continueOnCapturedContext: false);
                    // This writes the padded last block. Without it, the tail of the ciphertext
                    // would not reach temp before it is copied. With the default PKCS7 padding, 20
                    // plaintext bytes become 32 ciphertext bytes, so ret holds 16 + 32 = 48 bytes.
                    crypto.FlushFinalBlock();

                    temp.Seek(0, SeekOrigin.Begin);
                    await temp.CopyToAsync(ret, BUFFERSIZE, token).ConfigureAwait(continueOnCapturedContext: false);

                    crypto.Close();
                }

                // Rewound so the caller reads the IV prefix first.
                ret.Seek(0, SeekOrigin.Begin);
            }
            return ret;
        }

        public string Descriptor
        {
            get { return DESCRIPTOR; }
        }


        private byte[] GetKey(String secret)
        {
            Byte[] secretBytes = Encoding.UTF8.GetBytes(secret);
            // Length is counted in UTF-8 bytes, not characters. A 32-character ASCII secret gives
            // a 256-bit key, while a 20-character one throws. Non-ASCII characters take several
            // bytes each.
            if (KeyIsLongEnough(secret))
            {
                Byte[] working = new byte[secretBytes.Length];
                for (int i = 0; i < working.Length; i++)
                {
                    working[i] = secretBytes[i];
                }
                return working;
            }
            else
            {
                throw new ArgumentOutOfRangeException("secret", "The message encryption secret provided was invalid.  Make sure to provide a value at least 32 characters long.");
            }
        }

        private bool KeyIsLongEnough(String secret)
        {
            Byte[] encoded = Encoding.UTF8.GetBytes(secret);
            List<Int32> allowedLengths = new List<int>() { 16, 24, 32 }; // 32 bytes means 256 bit key.
            // IndexOf returns -1 when the byte count is not one of the three AES key sizes.
            return allowedLengths.IndexOf(encoded.Length) != -1;
        }
    }
}
