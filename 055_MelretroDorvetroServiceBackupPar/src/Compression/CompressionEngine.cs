/*
 * The block codec of the partial backup streams. The native compression library the product ships
 * is not available here; this engine compresses each write block with DEFLATE (System.IO.Compression),
 * and NRVWrapper.DecompressBuffer reverses it, so backup sets written here are read back here.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Melretro.Dorvetro.Service.Backup.Partial.Compression
{
    internal sealed class CompressionEngine : IDisposable
    {
        private readonly System.IO.Compression.CompressionLevel level;

        internal CompressionEngine(InternalPartialOperationConfig operationConfig)
        {
            level = operationConfig.CompressionLevel == Melretro.IO.CompressionLevel.BestSpeed
                ? System.IO.Compression.CompressionLevel.Fastest : System.IO.Compression.CompressionLevel.Optimal;
        }

        /// <summary>Compresses the input into the output array at the given offset.</summary>
        internal void CompressBuffer(byte[] inputBuffer, int inputBufferOffset, int inputBufferLength,
                                     byte[] outputBuffer, int outputBufferOffset, out int outputBufferLength)
        {
            using (var target = new MemoryStream(outputBuffer, outputBufferOffset, outputBuffer.Length - outputBufferOffset, true))
            {
                using (var deflate = new DeflateStream(target, level, true))
                {
                    deflate.Write(inputBuffer, inputBufferOffset, inputBufferLength);
                }
                outputBufferLength = (int)target.Position;
            }
        }

        public void Dispose() { }
    }

    internal static class NRVWrapper
    {
        /// <summary>The most a block can grow when compressed (DEFLATE's stored blocks add 5 bytes per 16 KB).</summary>
        internal static int CalculateExpansionSize(int bufferSize)
        {
            return bufferSize / 16 + 64 + 3;
        }

        internal static void DecompressBuffer(byte[] inputBuffer, int inputBufferOffset, int inputBufferLength,
                                              byte[] outputBuffer, int outputBufferOffset, out int outputBufferLength)
        {
            using (var deflate = new DeflateStream(new MemoryStream(inputBuffer, inputBufferOffset, inputBufferLength, false), CompressionMode.Decompress))
            {
                int total = 0, read;
                while (total < outputBuffer.Length - outputBufferOffset
                       && (read = deflate.Read(outputBuffer, outputBufferOffset + total, outputBuffer.Length - outputBufferOffset - total)) > 0)
                {
                    total += read;
                }
                outputBufferLength = total;
            }
        }
    }
}
