using System;
using System.IO;

using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Partial.Compression
{
    /// <summary>
    /// Represents the header information for a block of compressed data.
    /// </summary>
    internal static class CompressedBlockHeader
    {
        //header consists of compression (1 byte), encryption (1 byte), uncompressed data length (4 bytes), compressed data length (4 bytes), encrypted data length (4 bytes)
        private const Int32 CompressionLevelBytesLength = 1;
        private const Int32 EncryptionTypeBytesLength = 1;
        private const Int32 UncompressedDataLengthBytesLength = 4;
        private const Int32 CompressedDataLengthBytesLength = 4;
        private const Int32 EncryptedDataLengthBytesLength = 4;

        //footer consists of checksum (4 bytes) of data in block
        private const Int32 ChecksumBytesLength = 4;
        internal const Int32 BlockFooterBytesLength = 4;

        /// <summary>
        /// Gets the length of the block header.
        /// </summary>
        /// <returns>The length of the block header.</returns>
        internal static Int32 BlockHeaderBytesLength()
        {
            return CompressionLevelBytesLength + EncryptionTypeBytesLength + UncompressedDataLengthBytesLength + CompressedDataLengthBytesLength + EncryptedDataLengthBytesLength;
        }

        /// <summary>
        /// Writes the compressed block header.
        /// </summary>
        /// <param name="writeStream">The stream to write the compressed block into.</param>
        /// <param name="uncompressedDataLength">The length of the uncompressed data.</param>
        /// <param name="compressedDataLength">The length of the compressed data.</param>
        /// <param name="encryptedDataLength">The length of the encrypted data.</param>
        internal static void WriteBlockHeader(Stream writeStream, Int32 uncompressedDataLength, Int32 compressedDataLength, Int32 encryptedDataLength)
        {
            //write compression and encryption bytes
            writeStream.Write(BitConverter.GetBytes((Int16)100), 0, CompressionLevelBytesLength);
            writeStream.Write(BitConverter.GetBytes((Int16)0), 0, EncryptionTypeBytesLength);
            //write compressed and uncompressed lengths
            writeStream.Write(BitConverter.GetBytes(uncompressedDataLength), 0, UncompressedDataLengthBytesLength);
            writeStream.Write(BitConverter.GetBytes(compressedDataLength), 0, CompressedDataLengthBytesLength);
            writeStream.Write(BitConverter.GetBytes(encryptedDataLength), 0, EncryptedDataLengthBytesLength);
        }

        /// <summary>
        /// Updates a compressed block header.
        /// </summary>
        /// <param name="writeStream">The stream contains the currently written compressed block.</param>
        /// <param name="compressedDataLength">The updated length of the compressed data.</param>
        /// <param name="encryptedDataLength">The updated length of the encrypted data.</param>
        internal static void UpdateBlockHeader(Stream writeStream, Int32 compressedDataLength, Int32 encryptedDataLength)
        {
            writeStream.Seek(-(BlockHeaderBytesLength() - CompressionLevelBytesLength - EncryptionTypeBytesLength - UncompressedDataLengthBytesLength), SeekOrigin.Current);

            //write compressed and uncompressed lengths
            writeStream.Write(BitConverter.GetBytes(compressedDataLength), 0, CompressedDataLengthBytesLength);
            writeStream.Write(BitConverter.GetBytes(encryptedDataLength), 0, EncryptedDataLengthBytesLength);
        }

        /// <summary>
        /// Writes the compressed block footer.
        /// </summary>
        /// <param name="writeStream">The stream contains the currently written compressed block.</param>
        /// <param name="checksum">The checksum for the compressed block.</param>
        internal static void WriteBlockFooter(Stream writeStream, Int32 checksum)
        {
            writeStream.Write(BitConverter.GetBytes(checksum), 0, ChecksumBytesLength);
        }

        /// <summary>
        /// Reads a compressed block header.
        /// </summary>
        /// <param name="readStream">The stream to read the compressed block header from.</param>
        /// <param name="vdiMaxTransferSize">The largest valid uncompressed data length.</param>
        /// <param name="uncompressedDataLength">Returns the length of the uncompressed data.</param>
        /// <param name="compressedDataLength">Returns the length of the compressed data.</param>
        /// <param name="encryptedDataLength">Returns the length of the encrypted data.</param>
        internal static void ReadBlockHeader(Stream readStream, Int32 vdiMaxTransferSize, out Int32 uncompressedDataLength, out Int32 compressedDataLength, out Int32 encryptedDataLength)
        {
            //skip over compression level and encryption bytes
            Byte[] compressionLevelArray = new Byte[CompressionLevelBytesLength];
            Byte[] encryptionLevelArray = new Byte[EncryptionTypeBytesLength];
            Byte[] dataLengthsArray = new Byte[UncompressedDataLengthBytesLength];
            readStream.Read(compressionLevelArray, 0, CompressionLevelBytesLength);
            readStream.Read(encryptionLevelArray, 0, EncryptionTypeBytesLength);

            //read uncompressed data length
            readStream.Read(dataLengthsArray, 0, UncompressedDataLengthBytesLength);
            uncompressedDataLength = BitConverter.ToInt32(dataLengthsArray, 0);
            if (uncompressedDataLength > vdiMaxTransferSize) 
                throw new PBException("Compressed block header has invalid uncompressed data length; backup is corrupted");

            //read compressed data length
            readStream.Read(dataLengthsArray, 0, CompressedDataLengthBytesLength);
            compressedDataLength = BitConverter.ToInt32(dataLengthsArray, 0);

            //read encrypted data length
            readStream.Read(dataLengthsArray, 0, EncryptedDataLengthBytesLength);
            encryptedDataLength = BitConverter.ToInt32(dataLengthsArray, 0);
        }

        /// <summary>
        /// Skips the compressed block footer.
        /// </summary>
        internal static void ReadBlockFooter(Stream readStream)
        {
            readStream.Seek(BlockFooterBytesLength, SeekOrigin.Current);
        }
    }
}
