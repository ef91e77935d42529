// Plain stand-in for Melretro.IO.TSM: the settings of a backup location on an IBM TSM server.
using System;
using Melretro.Dorvetro.Shared;

namespace Melretro.IO.TSM
{
    [Serializable]
    public class TsmStorageOptions : StorageOptions
    {
        public override StorageDevice StorageType { get { return StorageDevice.Tsm; } }

        /// <summary>The TSM client options file (dsm.opt) the session reads.</summary>
        public string TsmClientOptionsFilePath { get; set; }
    }
}
