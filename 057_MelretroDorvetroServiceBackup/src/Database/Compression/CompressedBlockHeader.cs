/*
 * Writes, patches and reads the fixed 16-byte header and 4-byte footer that frame each compressed
 * block in a backup stream. A writer emits the header with WriteBlockHeader before the block's
 * final sizes are known. Then, with the stream positioned right after that header,
 * UpdateBlockHeader steps back to fill in the compressed and encrypted lengths, and
 * WriteBlockFooter follows the data. A reader calls ReadBlockHeader, consumes the block body, then
 * ReadBlockFooter to skip the checksum. Multi-byte fields go through BitConverter, so their byte
 * order is that of the machine.
 */
using System;
using System.IO;
using Melretro.Dorvetro.Service.Backup.Helpers;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Database.Compression
{
    static class CompressedBlockHeader
    {
        /// <summary>
        /// Field widths in header order: four one-byte fields, then three four-byte lengths, giving
        /// 1+1+1+1+4+4+4 = 16 bytes.
        /// </summary>
        private const int LastBlockIndicatorBytesLength = sizeof (byte);
        private const int VirtualDeviceNumberBytesLength = sizeof (byte);
        private const int CompressionLevelBytesLength = sizeof (byte);
        private const int EncryptionTypeBytesLength = sizeof(byte);
        private const int UncompressedDataLengthBytesLength = sizeof (int);
        private const int CompressedDataLengthBytesLength = sizeof (int);
        private const int EncryptedDataLengthBytesLength = sizeof(int);
        private const int ChecksumBytesLength = sizeof (int);

        /// <summary>
        /// Only the checksum follows a block's data, so the footer is 4 bytes.
        /// </summary>
        internal const int BlockFooterBytesLength = ChecksumBytesLength;

        internal static int BlockHeaderBytesLength()
        {
            return LastBlockIndicatorBytesLength + VirtualDeviceNumberBytesLength +
                   CompressionLevelBytesLength + EncryptionTypeBytesLength +
                   UncompressedDataLengthBytesLength + CompressedDataLengthBytesLength + EncryptedDataLengthBytesLength;
        }

        internal static void WriteBlockHeader(Stream writeStream, bool lastBlock, int vdNumber, int uncompressedDataLength, int compressedDataLength, int encryptedDataLength)
        {
            writeStream.Write(BitConverter.GetBytes(lastBlock), 0, LastBlockIndicatorBytesLength);
            // The device number is truncated to a byte and widened to short, and only the first of
            // the short's two bytes is written. On little-endian machines that is the low byte, so
            // a vdNumber of 258 is stored as 2.
            writeStream.Write(BitConverter.GetBytes((short)((byte)vdNumber)), 0, VirtualDeviceNumberBytesLength);
            // Compression level and encryption type are written as constants, taking the first
            // byte of a two-byte short in the same way; ReadBlockHeader reads and discards both.
            writeStream.Write(BitConverter.GetBytes((short)100), 0, CompressionLevelBytesLength); 
            writeStream.Write(BitConverter.GetBytes((short)0), 0, EncryptionTypeBytesLength); 
            writeStream.Write(BitConverter.GetBytes(uncompressedDataLength), 0, UncompressedDataLengthBytesLength);
            writeStream.Write(BitConverter.GetBytes(compressedDataLength), 0, CompressedDataLengthBytesLength);
            writeStream.Write(BitConverter.GetBytes(encryptedDataLength), 0, EncryptedDataLengthBytesLength);
        }

        internal static void UpdateBlockHeader(Stream writeStream, int compressedDataLength, int encryptedDataLength)
        {
            // Steps back over the two trailing length fields, so the stream must sit right after a
            // header written by WriteBlockHeader. After both writes it is back at that same
            // position.
            writeStream.Seek(-(CompressedDataLengthBytesLength + EncryptedDataLengthBytesLength), SeekOrigin.Current); 
            writeStream.Write(BitConverter.GetBytes(compressedDataLength), 0, CompressedDataLengthBytesLength);
            writeStream.Write(BitConverter.GetBytes(encryptedDataLength), 0, EncryptedDataLengthBytesLength);
        }

        internal static void WriteBlockFooter(Stream writeStream, int checksum)
        {
            writeStream.Write(BitConverter.GetBytes(checksum), 0, ChecksumBytesLength);
        }

        /// <summary>
        /// Writes the one-byte flag at the current position, so the caller must first position the
        /// stream on the header's first byte.
        /// </summary>
        internal static void UpdateLastBlock(Stream writeStream, bool lastBlock)
        {
            writeStream.Write(BitConverter.GetBytes(lastBlock), 0, LastBlockIndicatorBytesLength);
        }

        /// <summary>
        /// Reads fields in the same order WriteBlockHeader wrote them, and any short read throws
        /// through ReadFully. Only uncompressedDataLength is range-checked: a value above
        /// vdiMaxTransferSize is rejected as corruption.
        /// </summary>
        internal static void ReadBlockHeader(Stream readStream, int vdiMaxTransferSize, out bool lastBlock, out int vdNumber, out int uncompressedDataLength, out int compressedDataLength, out int encryptedDataLength)
        {
            // One-byte and four-byte scratch buffers are reused for every field.
            var bytes1 = new byte[LastBlockIndicatorBytesLength];
            var bytes4 = new byte[UncompressedDataLengthBytesLength];

            ReadFully(readStream, bytes1, LastBlockIndicatorBytesLength);
            lastBlock = BitConverter.ToBoolean(bytes1, 0);

            ReadFully(readStream, bytes1, VirtualDeviceNumberBytesLength);
            // The device number is the raw byte, so it lies between 0 and 255.
            vdNumber = bytes1[0];
            
            // Compression level and encryption type are read only to advance past them.
            ReadFully(readStream, bytes1, CompressionLevelBytesLength);
            ReadFully(readStream, bytes1, EncryptionTypeBytesLength);

            ReadFully(readStream, bytes4, UncompressedDataLengthBytesLength);
            uncompressedDataLength = BitConverter.ToInt32(bytes4, 0);
            if (uncompressedDataLength > vdiMaxTransferSize)
            {
                throw new PBException("Compressed block header has invalid uncompressed data length; backup is corrupted");
            }

            ReadFully(readStream, bytes4, CompressedDataLengthBytesLength);
            compressedDataLength = BitConverter.ToInt32(bytes4, 0);

            ReadFully(readStream, bytes4, EncryptedDataLengthBytesLength);
            encryptedDataLength = BitConverter.ToInt32(bytes4, 0);
        }

        /// <summary>
        /// A count returned below the requested length is treated as a header that ends early, and
        /// is reported as truncation.
        /// </summary>
        private static void ReadFully(Stream readStream, byte[] buffer, int count)
        {
            if (FileIOHelper.ReadUpTo(readStream, buffer, 0, count) < count)
            {
                throw new PBException("Compressed block header is truncated; backup is corrupted");
            }
        }

        internal static void ReadBlockFooter(Stream readStream)
        {
            // Skips the checksum by seeking, so the stream must support Seek; the checksum is
            // neither read nor compared.
            readStream.Seek(ChecksumBytesLength, SeekOrigin.Current);
        }
    }

}
