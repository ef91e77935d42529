// Enumerations the shared layer and its callers use;
// the members are the ones the callers name.
using System;

namespace Melretro.IO
{
    [Serializable]
    public enum CompressionLevel
    {
        None,
        BestCompression,
        BestSpeed,
        Fast,
        Maximum,
        NoCompression,
        Normal
    }

    [Serializable]
    public enum EncryptionType
    {
        None,
        Internal,
        NONE,
        NotSet
    }
}
