/*
 * Writes and reads the fixed-size frame around each compressed block in an archive stream. The
 * header is a 1-byte compression level, a 1-byte encryption type and three 4-byte lengths
 * (uncompressed, compressed, encrypted), 14 bytes in all. The footer is a 4-byte checksum. A
 * writer calls WriteBlockHeader, then UpdateBlockHeader to patch in the two lengths once they are
 * known. A reader calls ReadBlockHeader, which range-checks the uncompressed length, then
 * ReadBlockFooter, which skips the checksum.
 */
using System;
using System.IO;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Partial.Compression
{
    internal static class CompressedBlockHeader
    {
        #region Sizes

        private const int CompressionLevelBytesLength = 1;
        private const int EncryptionTypeBytesLength = 1;
        private const int UncompressedDataLengthBytesLength = 4;
        private const int CompressedDataLengthBytesLength = 4;
        private const int EncryptedDataLengthBytesLength = 4;
        private const int ChecksumBytesLength = 4;

        /// <summary>
        /// Footer size, kept apart from the header size; BlockHeaderBytesLength does not include
        /// it.
        /// </summary>
        internal const int BlockFooterBytesLength = 4;

        internal static int BlockHeaderBytesLength()
        {
            // 1 + 1 + 4 + 4 + 4 = 14 bytes; ChecksumBytesLength is not part of the sum.
            return CompressionLevelBytesLength + EncryptionTypeBytesLength + UncompressedDataLengthBytesLength + CompressedDataLengthBytesLength + EncryptedDataLengthBytesLength;
        }

        #endregion

        #region Write Methods

        internal static void WriteBlockHeader(Stream writeStream, IO.CompressionLevel compressionLevel, int uncompressedDataLength,
                                              int compressedDataLength, int encryptedDataLength)
        {
            // short to 1 byte
            writeStream.Write(BitConverter.GetBytes((short)compressionLevel), 0, 1);
            // The encryption type byte is always written as 0 by this method.
            writeStream.Write(BitConverter.GetBytes((short)0), 0, 1);
            // BitConverter uses the machine's byte order, and ReadBlockHeader decodes with
            // BitConverter too, so both sides share that order.
            writeStream.Write(BitConverter.GetBytes(uncompressedDataLength), 0, 4);
            writeStream.Write(BitConverter.GetBytes(compressedDataLength), 0, 4);
            writeStream.Write(BitConverter.GetBytes(encryptedDataLength), 0, 4);
        }

        internal static void UpdateBlockHeader(Stream writeStream, int compressedDataLength, int encryptedDataLength)
        {
            // Seeks back 4 + 4 = 8 bytes and overwrites them. This only lands on the last two
            // header fields when the stream sits directly after a 14-byte header, e.g. at offset
            // 14 it rewrites bytes 6 to 13.
            writeStream.Seek(-(CompressedDataLengthBytesLength + EncryptedDataLengthBytesLength), SeekOrigin.Current);
            writeStream.Write(BitConverter.GetBytes(compressedDataLength), 0, CompressedDataLengthBytesLength);
            writeStream.Write(BitConverter.GetBytes(encryptedDataLength), 0, EncryptedDataLengthBytesLength);
        }

        internal static void WriteBlockFooter(Stream writeStream, int checksum)
        {
            writeStream.Write(BitConverter.GetBytes(checksum), 0, ChecksumBytesLength);
        }

        #endregion

        #region Read Methods

        internal static void ReadBlockHeader(Stream readStream, int vdiMaxTransferSize, out int uncompressedDataLength,
                                             out int compressedDataLength, out int encryptedDataLength)
        {
            // The compression level and encryption type bytes are read into this buffer and
            // discarded.
            byte[] eightBits = new byte[1];
            byte[] thirtyTwoBits = new byte[UncompressedDataLengthBytesLength];
            readStream.Read(eightBits, 0, CompressionLevelBytesLength);
            readStream.Read(eightBits, 0, EncryptionTypeBytesLength);

            readStream.Read(thirtyTwoBits, 0, UncompressedDataLengthBytesLength);
            uncompressedDataLength = BitConverter.ToInt32(thirtyTwoBits, 0);
            // A stored length of, say, 2,000,000 against a 1,048,576 limit throws here, before the
            // other two lengths are read.
            if (uncompressedDataLength > vdiMaxTransferSize)
            {
                throw new PBException("Compressed block header has invalid uncompressed data length; backup is corrupted");
            }
            readStream.Read(thirtyTwoBits, 0, CompressedDataLengthBytesLength);
            compressedDataLength = BitConverter.ToInt32(thirtyTwoBits, 0);
            readStream.Read(thirtyTwoBits, 0, EncryptedDataLengthBytesLength);
            encryptedDataLength = BitConverter.ToInt32(thirtyTwoBits, 0);
        }

        internal static void ReadBlockFooter(Stream readStream)
        {
            // Skips the 4-byte checksum without reading it, so the stream must support seeking.
            readStream.Seek(BlockFooterBytesLength, SeekOrigin.Current);
        }

        #endregion
    }
}
