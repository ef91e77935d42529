/*
 * Records a position in the compressed stream as a block number plus a byte offset inside that
 * block. Both values are set once by the constructor and are kept when the object is serialized.
 */
using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.Compression
{
    [Serializable()]
    public sealed class CompressedObjectCoordinates
    {
        private readonly Int64 writeBlock;
        public Int64 WriteBlock
        {
            get { return writeBlock; }
        }

        private readonly Int32 writeBlockPosition;
        public Int32 WriteBlockPosition
        {
            get { return writeBlockPosition; }
        }

        public CompressedObjectCoordinates(Int64 writeBlock, Int32 writeBlockPosition)
        {
            this.writeBlock = writeBlock;
            this.writeBlockPosition = writeBlockPosition;
        }
    }
}
