// Melretro.IO's error for a backup set that cannot be read with the key given.
using System;
using System.Runtime.Serialization;

namespace Melretro.IO
{
    [Serializable]
    public class EncryptionKeyException : Exception
    {
        public EncryptionKeyException(string message) : base(message) { }
        protected EncryptionKeyException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
