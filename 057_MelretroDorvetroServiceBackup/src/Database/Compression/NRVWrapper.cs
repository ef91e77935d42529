/*
 * Wraps a native block compressor: the constructor maps an algorithm size of 13 to 16 to a
 * work-memory size, doubles it and commits that many bytes with VirtualAlloc, and the wrapper
 * keeps that buffer for its whole life. CompressBuffer pins the managed input and output arrays
 * and switches on NRVCompressAlgorithm to call the matching native compress routine, always
 * handing it the same work buffer. DecompressBuffer is static, needs no work memory and calls one
 * decompress routine. Native return codes and missing-library errors become PBException or
 * CompressionException. Dispose, or the finalizer, releases the work buffer with VirtualFree.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Database.Compression
{
	public sealed class NRVWrapper : IDisposable
	{
		private const ulong NRV_13_WorkMemSize = 32768;
		private const ulong NRV_14_WorkMemSize = 65536;
		private const ulong NRV_15_WorkMemSize = 131072;
		private const ulong NRV_16_WorkMemSize = 262144;
		
		/// <summary>
		/// Matches the member count of NRVCompressAlgorithm: five variants (a1, a2, b1, b2, c1)
		/// times four sizes (13 to 16) gives 20.
		/// </summary>
		internal const int NumberNRVAlgorithms = 20;	// number of NRV algorithms
		/// <summary>
		/// The default algorithm carries the size suffix 14, which is the value in
		/// DefaultWorkMemSize, so a wrapper built with DefaultWorkMemSize gets the work memory
		/// sized for this algorithm.
		/// </summary>
		internal const NRVCompressAlgorithm DefaultNRVAlgorithm = NRVCompressAlgorithm.nrv_lzo1x_1_b1_14;
		internal const int DefaultWorkMemSize = 14;		// lzo1x_1_b1_14

		#region Fields
		// buffer used for compression work memory
		private readonly IntPtr workBuffer;

		// has this object been disposed
		private bool disposed;
		#endregion

		#region Constructor
		/// <summary>
		/// The size picks the work memory, then it is doubled; for example 15 gives 131072, which
		/// becomes 262144 bytes. Any value other than 13, 14, 15 or 16 leaves the size at 0 and
		/// throws. CompressBuffer does not check that the algorithm it is given has the same size
		/// suffix as the value passed here.
		/// </summary>
		internal NRVWrapper(int algorithmSize)
		{
			uint workMemSize = 0;

			if (algorithmSize == 13)
			{
				workMemSize = (uint)NRV_13_WorkMemSize; // work_memory size for nrv_*13
			}
			else if (algorithmSize == 14)
			{
				workMemSize = (uint)NRV_14_WorkMemSize; // work_memory size for nrv_*14
			}
			else if (algorithmSize == 15)
			{
				workMemSize = (uint)NRV_15_WorkMemSize; // work_memory size for nrv_*15
			}
			else if (algorithmSize == 16)
			{
				workMemSize = (uint)NRV_16_WorkMemSize; // work_memory size for nrv_*16
			}

			if (workMemSize == 0)
			{
				throw new PBException("Workmem size not set!");
			}
			
			// allocate twice the amount of work memory (64KB, 128KB, 256KB, 512KB)
			workMemSize = 2 * workMemSize;
			// MEM_COMMIT commits the pages at once, so the native code can use the whole buffer
			// right away. The pointer stays valid until Dispose releases it.
			workBuffer = NativeMethods.VirtualAlloc(IntPtr.Zero, workMemSize,
				4096u,	// MEM_COMMIT
				64u);	// PAGE_EXECUTE_READWRITE
			
			// A zero pointer means the allocation failed. The Win32 error code is turned into
			// readable text for the exception.
			if (workBuffer == IntPtr.Zero)
			{
				int error = Marshal.GetLastWin32Error();
				throw new PBException(
					String.Format("Work memory could not be allocated because of: {0}",
					Melretro.Dorvetro.Shared.NativeMethods.GetErrorMessage(error)));
			}
		}
		#endregion

		#region Methods
		#region Dispose
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// The buffer is unmanaged, so it is released whether or not disposing is true. If
		/// VirtualFree fails, the exception is thrown before disposed is set, so a later Dispose or
		/// the finalizer tries the release again.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!disposed)
			{
				// With MEM_RELEASE the size must be 0, and the whole region reserved by the
				// VirtualAlloc call in the constructor is freed.
				if (!NativeMethods.VirtualFree(workBuffer,
					0, 32768u))	// MEM_RELEASE
				{
					int error = Marshal.GetLastWin32Error();
					throw new PBException(
						String.Format("Work memory could not be deallocated because of: {0}",
						Melretro.Dorvetro.Shared.NativeMethods.GetErrorMessage(error)));
				}
			}
			disposed = true;
		}

		~NRVWrapper()
		{
			Dispose(false);
		}
		#endregion
		
		#region Compress and Decompress Buffers
		/// <summary>
		/// Uses DefaultNRVAlgorithm (b1_14), so it fits a wrapper constructed with size 14.
		/// </summary>
		internal void CompressBuffer(byte[] inputBuffer, int inputBufferOffset, int inputBufferLength,
			byte[] outputBuffer, int outputBufferOffset, out int outputBufferLength)
		{
			// call CompressBuffer with default algorithm
			CompressBuffer(
				inputBuffer, inputBufferOffset, inputBufferLength,
				outputBuffer, outputBufferOffset, out outputBufferLength,
				DefaultNRVAlgorithm);
		}
		
		/// <summary>
		/// The output capacity is passed to the native routine through a pointer, and the routine
		/// writes back the number of compressed bytes it produced. That count is returned in
		/// outputBufferLength, counted from outputBufferOffset.
		/// </summary>
		internal void CompressBuffer(
			byte[] inputBuffer, int inputBufferOffset, int inputBufferLength,
			byte[] outputBuffer, int outputBufferOffset, out int outputBufferLength,
			NRVCompressAlgorithm algorithm)
		{
			// NRV_*_compress requires pointers for the lengths
			outputBufferLength = outputBuffer.Length - outputBufferOffset;
			// The native routine expects a 64-bit length it can overwrite, so the int is widened
			// into a local whose address can be taken.
			long ol = outputBufferLength;
			
			unsafe
			{
				// fixed pins both arrays so the garbage collector cannot move them while native
				// code holds the pointers. Taking &array[offset] throws IndexOutOfRangeException
				// when the offset equals the array length, so an empty array cannot be passed.
				fixed (byte* ibuf = &inputBuffer[inputBufferOffset],
							 obuf = &outputBuffer[outputBufferOffset])
				{
					long* olptr = &ol;
					int returnCode = -1;

					try
					{
						// An algorithm value outside the listed members matches no case, leaves
						// returnCode at -1, and leads to the CompressionException below.
						switch (algorithm)
						{
							case NRVCompressAlgorithm.nrv_lzo1x_1_a1_13:
								returnCode = NativeMethods.nrv_lzo1x_1_a1_13_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_a1_14:
								returnCode = NativeMethods.nrv_lzo1x_1_a1_14_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_a1_15:
								returnCode = NativeMethods.nrv_lzo1x_1_a1_15_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_a1_16:
								returnCode = NativeMethods.nrv_lzo1x_1_a1_16_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_a2_13:
								returnCode = NativeMethods.nrv_lzo1x_1_a2_13_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_a2_14:
								returnCode = NativeMethods.nrv_lzo1x_1_a2_14_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_a2_15:
								returnCode = NativeMethods.nrv_lzo1x_1_a2_15_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_a2_16:
								returnCode = NativeMethods.nrv_lzo1x_1_a2_16_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_b1_13:
								returnCode = NativeMethods.nrv_lzo1x_1_b1_13_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_b1_14:
								returnCode = NativeMethods.nrv_lzo1x_1_b1_14_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_b1_15:
								returnCode = NativeMethods.nrv_lzo1x_1_b1_15_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_b1_16:
								returnCode = NativeMethods.nrv_lzo1x_1_b1_16_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_b2_13:
								returnCode = NativeMethods.nrv_lzo1x_1_b2_13_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_b2_14:
								returnCode = NativeMethods.nrv_lzo1x_1_b2_14_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_b2_15:
								returnCode = NativeMethods.nrv_lzo1x_1_b2_15_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_b2_16:
								returnCode = NativeMethods.nrv_lzo1x_1_b2_16_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_c1_13:
								returnCode = NativeMethods.nrv_lzo1x_1_c1_13_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_c1_14:
								returnCode = NativeMethods.nrv_lzo1x_1_c1_14_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_c1_15:
								returnCode = NativeMethods.nrv_lzo1x_1_c1_15_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
							case NRVCompressAlgorithm.nrv_lzo1x_1_c1_16:
								returnCode = NativeMethods.nrv_lzo1x_1_c1_16_compress(
									ibuf, inputBufferLength, obuf, olptr, (byte*)workBuffer);
								break;
						}
					}
					catch (DllNotFoundException)
					{
						// A missing native library is reported with its own message instead of as
						// a compression failure.
						throw new PBException(BackupServiceResources.Exception_CompressionLibraryNotFound);
					}
					catch (Exception exception)
					{
						// Any other exception from the call is wrapped; returnCode is still -1
						// here because the native call did not return.
						throw new CompressionException(
							String.Format(BackupServiceResources.Exception_Compression, returnCode), exception);
					}

					// The native routines report success with 0. Any other code is put into the
					// exception message.
					if (returnCode != 0)
					{
						throw new CompressionException(
							String.Format(BackupServiceResources.Exception_Compression, returnCode));
					}
				}
			}
			
			// The narrowing cast is only applied after a successful call, so ol holds the
			// compressed size written by the native routine.
			outputBufferLength = (int)ol;
		}
		
		/// <summary>
		/// Checks the ranges before pinning. For example, an input of 100 bytes with offset 90 and
		/// length 20 is rejected because 20 &gt; 100 - 90. The output capacity is the space after
		/// the offset: a 2048-byte array at offset 512 allows 1536 decompressed bytes.
		/// </summary>
		internal static void DecompressBuffer(byte[] inputBuffer, int inputBufferOffset, int inputBufferLength,
		                                byte[] outputBuffer, int outputBufferOffset, out int outputBufferLength)
		{
			outputBufferLength = outputBuffer.Length;
			
			if (inputBufferOffset < 0 || inputBufferLength < 0 ||
				inputBufferOffset >= inputBuffer.Length || inputBufferLength > inputBuffer.Length - inputBufferOffset)
			{
				throw new CompressionException(
					String.Format(BackupServiceResources.Exception_Decompression, -1));
			}
			// An offset equal to the length is rejected here, so it never reaches the
			// &outputBuffer[offset] in the fixed statement.
			if (outputBufferOffset < 0 || outputBufferOffset >= outputBuffer.Length)
			{
				throw new CompressionException(
					String.Format(BackupServiceResources.Exception_Decompression, -1));
			}
			
			// NRV_*_decompress requires pointers for the lengths
			outputBufferLength = outputBuffer.Length - outputBufferOffset;
			long ol = outputBufferLength;
			
			unsafe
			{
				fixed (byte* ibuf = &inputBuffer[inputBufferOffset],
				         obuf = &outputBuffer[outputBufferOffset])
				{
					long* olptr = &ol;
					
					for (int attemptNumber = 0; attemptNumber < 1; attemptNumber++)
					{
						int returnCode = -1;
						try
						{
							// The last argument is null because decompression uses no work memory.
							// On success the routine stores the decompressed size into ol through
							// olptr.
							returnCode = NativeMethods.nrv_lzo1x_decompress_safe(
								ibuf, inputBufferLength, obuf, olptr, null);
						}
						catch(DllNotFoundException)
						{
							throw new PBException(BackupServiceResources.Exception_CompressionLibraryNotFound);
						}
						catch (Exception exception)
						{
							if (attemptNumber < BackupServiceConstants.MaxDecompressionRetries)
							{
								// Wait one second, and attempt again.
								Logger.Instance.Warn(BackupServiceResources.Warning_DecompressionRetry);
								Thread.Sleep(1000);
								continue;
							}
							else
							{
								throw new CompressionException(
									String.Format(BackupServiceResources.Exception_Decompression, returnCode), exception);
							}
						}

						// A return code of 0 means success and ends the attempt loop, leaving ol
						// with the decompressed byte count.
						if (returnCode == 0)
						{
							break;
						}
						else
						{
							if (attemptNumber < BackupServiceConstants.MaxDecompressionRetries)
							{
								// Wait one second, and attempt again.
								Logger.Instance.Warn(BackupServiceResources.Warning_DecompressionRetry);
								Thread.Sleep(1000);
							}
							else
							{
								throw new CompressionException(
									String.Format(BackupServiceResources.Exception_Decompression, returnCode));
							}
						}
					}
				}
			}
			
			// The caller compares this value with the length recorded in the block header to
			// detect truncated data.
			outputBufferLength = (int)ol;
		}
		
		// None of the LZO compress methods will ever need more than (0.0625)*(uncompressed size)+64+3
		// bytes of extra space in the destination buffer.  Additional, non-essential memory must be
		// allocated as well to keep track of block headers.
		internal static int CalculateExpansionSize(int bufferSize)
		{
			// The division is integer division. For example, 65536 gives 4096 + 64 + 3 = 4163
			// extra bytes.
			return bufferSize / 16 + 64 + 3;
		}
		#endregion
		#endregion
		
		/// <summary>
		/// The numeric suffix 13 to 16 of each member is the size the constructor accepts. Members
		/// take the values 0 to 19 in declaration order, so b1_14 is 9.
		/// </summary>
		internal enum NRVCompressAlgorithm
		{
			nrv_lzo1x_1_a1_13,
			nrv_lzo1x_1_a1_14,
			nrv_lzo1x_1_a1_15,
			nrv_lzo1x_1_a1_16,
			nrv_lzo1x_1_a2_13,
			nrv_lzo1x_1_a2_14,
			nrv_lzo1x_1_a2_15,
			nrv_lzo1x_1_a2_16,
			nrv_lzo1x_1_b1_13,
			nrv_lzo1x_1_b1_14,
			nrv_lzo1x_1_b1_15,
			nrv_lzo1x_1_b1_16,
			nrv_lzo1x_1_b2_13,
			nrv_lzo1x_1_b2_14,
			nrv_lzo1x_1_b2_15,
			nrv_lzo1x_1_b2_16,
			nrv_lzo1x_1_c1_13,
			nrv_lzo1x_1_c1_14,
			nrv_lzo1x_1_c1_15,
			nrv_lzo1x_1_c1_16
		}
	}
}
