/*
 * Immutable location inside a compressed archive: a long write-block number and an int position
 * within that block. Both are fixed at construction and exposed through read-only getters.
 * [Serializable] lets holders of it be serialized.
 */
using System;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;

namespace Melretro.Dorvetro.Service.Backup.Partial.Compression
{
    [Serializable]
    sealed class CompressedObjectCoordinates
    {
        private readonly long writeBlock;
        private readonly int writeBlockPosition;

        internal long WriteBlock
        {
            get { return writeBlock; }
        }

        internal int WriteBlockPosition
        {
            get { return writeBlockPosition; }
        }

        internal CompressedObjectCoordinates(long writeBlock, int writeBlockPosition)
        {
            this.writeBlock = writeBlock;
            this.writeBlockPosition = writeBlockPosition;
        }
    }
} 
