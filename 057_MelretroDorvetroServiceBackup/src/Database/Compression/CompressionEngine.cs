/*
 * Wraps NRVWrapper compression and adds an adaptive choice of algorithm for full backups. An
 * instance built with backup false creates no compressor, so only the static DecompressBuffer
 * applies to it. Non-full backups, and databases too small to sample, always use algorithm 9.
 * Otherwise CompressBuffer cycles through the algorithms on full-size buffers, times each one over
 * several rounds, switches to the fastest, and starts sampling again after a fixed number of
 * further buffers. All of this sampling state lives in instance fields with no locking.
 */
using System;
using System.Diagnostics;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Database.Compression
{
    sealed class CompressionEngine : IDisposable
    {
        /// <summary>
        /// Rounds of sampling per cycle; the constructor lowers it for smaller databases.
        /// </summary>
        private readonly int sampleLoops = 5;

        private readonly int vdiMaxTransferSize;

        private bool currentlySamplingAlgorithms;

        readonly bool neverSampleAlgorithms;
        readonly int numberOfAdaptiveCompressionAlgorithms;

        const int maxSampleLoops = 5;
        /// <summary>
        /// Index of the algorithm the next full-size sampled buffer will use, from 0 to
        /// numberOfAdaptiveCompressionAlgorithms - 1.
        /// </summary>
        int algorithmCounter;
        int algorithmSampleLoopCounter;

        Stopwatch samplingStopwatch;

        /// <summary>
        /// Per-algorithm totals for the current sampling cycle, summed across its rounds.
        /// </summary>
        double[] algorithmDurations;
        int[] algorithmSizes;

        int chosenAlgorithm;
        /// <summary>
        /// Counts the buffers compressed with chosenAlgorithm since sampling last ended.
        /// </summary>
        int chosenAlgCompressCounter;

        NRVWrapper nrvWrapper;

        private bool disposed;

        internal CompressionEngine(bool backup, DatabaseBackupType backupType, long databaseSize, int vdiMaxTransferSize)
        {
            this.vdiMaxTransferSize = vdiMaxTransferSize;

            if (backup)
            {
                // Only backups create a compressor; a restore instance leaves nrvWrapper null.
                nrvWrapper =
                    new NRVWrapper(16);

                if (backupType == DatabaseBackupType.Full)
                {
                    numberOfAdaptiveCompressionAlgorithms = 20; 
                    // The database size is scaled by 1024 and compared against blocks of 20 ×
                    // VdiMaxTransferSize. The loop keeps the largest sampleLoops, up to 5, for
                    // which the size exceeds 20 × sampleLoops × blockSize. Example:
                    // VdiMaxTransferSize of 1 MiB gives a blockSize of 20 MiB. A scaled size of
                    // 1000 MiB fails at 5 (2000 MiB), 4 (1600 MiB) and 3 (1200 MiB), and stops at
                    // 2 (800 MiB).
                    long databaseSizeBytes = databaseSize * 1024;
                    long blockSize = numberOfAdaptiveCompressionAlgorithms * vdiMaxTransferSize;
                    while (databaseSizeBytes - (10 * sampleLoops * blockSize) <= 10 * sampleLoops * blockSize)
                    {
                        sampleLoops--;
                    }

                    // If the loop reached 0, meaning the scaled size is at most 20 × blockSize
                    // (400 MiB in the example above), sampling is turned off for good.
                    if (sampleLoops > 0)
                    {
                        currentlySamplingAlgorithms = true;
                        samplingStopwatch = new Stopwatch();
                        algorithmDurations = new double[numberOfAdaptiveCompressionAlgorithms];
                        algorithmSizes = new int[numberOfAdaptiveCompressionAlgorithms];
                    }
                    else
                    {
                        neverSampleAlgorithms = true;
                    }
                }
                else
                {
                    neverSampleAlgorithms = true;
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (nrvWrapper != null)
                    {
                        nrvWrapper.Dispose();
                    }
                }
            }
            disposed = true;
        }

        ~CompressionEngine()
        {
            Dispose(false);
        }

        #endregion

        #region internal methods

        /// <summary>
        /// Worst-case size of a framed block: header, a full VdiMaxTransferSize of data, the
        /// expansion allowance NRVWrapper reports, and the footer. With the 16-byte header and
        /// 4-byte footer, this is VdiMaxTransferSize + expansion + 20.
        /// </summary>
        internal static int CalculateCompressedBufferSize(int blockHeaderBytesLength, int vdiMaxTransferSize)
        {
            const int blockFooterBytesLength = CompressedBlockHeader.BlockFooterBytesLength;
            
            int buffSize = vdiMaxTransferSize;
            int buffExpansionSize = NRVWrapper.CalculateExpansionSize(vdiMaxTransferSize);

            return blockHeaderBytesLength + buffSize + buffExpansionSize +
                   blockFooterBytesLength;
        }

        /// <summary>
        /// Picks the algorithm from the current state. When never sampling, algorithm 9 is used.
        /// While sampling, only buffers exactly VdiMaxTransferSize long are timed and counted, each
        /// with the next algorithm index; shorter buffers use 9 and do not advance sampling.
        /// Otherwise, chosenAlgorithm is used.
        /// </summary>
        internal void CompressBuffer(byte[] inputBuffer, int inputBufferOffset, int inputBufferLength,
            byte[] outputBuffer, int outputBufferOffset, out int outputBufferLength)
        {
            if (neverSampleAlgorithms)
            {
                AdaptiveCompressBuffer(inputBuffer, inputBufferOffset, inputBufferLength,
                                       outputBuffer, outputBufferOffset, out outputBufferLength, 9);
            }
            else if (currentlySamplingAlgorithms)
            {
                if (inputBufferLength == vdiMaxTransferSize)
                {
                    samplingStopwatch.Start();
                    AdaptiveCompressBuffer(inputBuffer, inputBufferOffset, inputBufferLength,
                                           outputBuffer, outputBufferOffset, out outputBufferLength, algorithmCounter);
                    samplingStopwatch.Stop();

                    // Durations are summed in stopwatch ticks, and Reset keeps each measurement
                    // separate.
                    algorithmDurations[algorithmCounter] += samplingStopwatch.ElapsedTicks;
                    algorithmSizes[algorithmCounter] += outputBufferLength;

                    samplingStopwatch.Reset();

                    algorithmCounter++;
                    // A round ends after one buffer per algorithm. After sampleLoops rounds the
                    // lowest total duration wins and sampling stops; with 20 algorithms and 5
                    // rounds, that takes 100 full-size buffers.
                    if (algorithmCounter == numberOfAdaptiveCompressionAlgorithms)
                    {
                        algorithmSampleLoopCounter++;

                        if (algorithmSampleLoopCounter == sampleLoops)
                        {
                            ChooseAlgorithm();
                            currentlySamplingAlgorithms = false;
                            algorithmCounter = 0;
                            algorithmSampleLoopCounter = 0;
                        }
                        else
                        {
                            algorithmCounter = 0;
                        }
                    }
                }
                else
                {
                    AdaptiveCompressBuffer(inputBuffer, inputBufferOffset, inputBufferLength,
                                           outputBuffer, outputBufferOffset, out outputBufferLength, 9);
                }
            }
            else
            {
                AdaptiveCompressBuffer(inputBuffer, inputBufferOffset, inputBufferLength,
                                       outputBuffer, outputBufferOffset, out outputBufferLength, chosenAlgorithm);

                chosenAlgCompressCounter++;

                // Resampling starts after 9 × sampleLoops × 20 buffers with the chosen algorithm,
                // 900 when sampleLoops is 5. This counter includes buffers of any length.
                if (chosenAlgCompressCounter == (9 * sampleLoops * numberOfAdaptiveCompressionAlgorithms))
                {
                    currentlySamplingAlgorithms = true;
                    chosenAlgCompressCounter = 0;
                }
            }
        }

        internal static void DecompressBuffer(byte[] inputBuffer, int inputBufferOffset, int inputBufferLength,
            byte[] outputBuffer, int outputBufferOffset, out int outputBufferLength)
        {
            // No algorithm is passed, so the same call serves blocks compressed with any index.
            NRVWrapper.DecompressBuffer(inputBuffer, inputBufferOffset, inputBufferLength, outputBuffer,
                                        outputBufferOffset, out outputBufferLength);
        }

        #endregion

        #region private methods

        private void AdaptiveCompressBuffer(byte[] inputBuffer, int inputBufferOffset, int inputBufferLength,
            byte[] outputBuffer, int outputBufferOffset, out int outputBufferLength, int algorithm)
        {
            // The integer index is cast directly to NRVWrapper.NRVCompressAlgorithm, so 9 and
            // every index from 0 to numberOfAdaptiveCompressionAlgorithms - 1 must be members of
            // that enum.
            nrvWrapper.CompressBuffer(inputBuffer, inputBufferOffset, inputBufferLength, outputBuffer,
                                      outputBufferOffset, out outputBufferLength, (NRVWrapper.NRVCompressAlgorithm)algorithm);
        }

        /// <summary>
        /// Chooses by total duration alone; algorithmSizes is summed but never consulted. The
        /// strict comparison keeps the lowest index on ties. Both arrays are cleared for the next
        /// sampling cycle.
        /// </summary>
        private void ChooseAlgorithm()
        {
            double bestAlgorithmDuration = algorithmDurations[0];
            chosenAlgorithm = 0;

            for (var i = 1; i < algorithmDurations.Length; i++)
            {
                if (algorithmDurations[i] < bestAlgorithmDuration)
                {
                    bestAlgorithmDuration = algorithmDurations[i];
                    chosenAlgorithm = i;
                }
            }

            Array.Clear(algorithmDurations, 0, algorithmDurations.Length);
            Array.Clear(algorithmSizes, 0, algorithmSizes.Length);
        }


        #endregion
    }
}
