/*
 * An immutable progress report for one VSS operation. It carries the operation GUID and three byte
 * counts fixed at construction: total uncompressed, uncompressed and compressed.
 */
using System;
using Melretro.Dorvetro.Shared.Service.Status;

namespace Melretro.Dorvetro.Shared.Service.Backup.VSS {
	[Serializable]
	public sealed class VssProgressOperationStatus : ProgressOperationStatus {
		/// <summary>
		/// The counts are readonly and are set only in the constructor, so each instance is a fixed
		/// snapshot and never changes.
		/// </summary>
		private readonly long totalUncompressedBytes;
		private readonly long uncompressedBytes;
		private readonly long compressedBytes;

		public long TotalUncompressedBytes {
			get { return totalUncompressedBytes; }
		}

		public long UncompressedBytes {
			get { return uncompressedBytes; }
		}

		public long CompressedBytes {
			get { return compressedBytes; }
		}

		public VssProgressOperationStatus(Guid operationGuid, long totalUncompressedBytes, long uncompressedBytes, long compressedBytes)
				: base(operationGuid) {
			this.totalUncompressedBytes = totalUncompressedBytes;
			this.uncompressedBytes = uncompressedBytes;
			this.compressedBytes = compressedBytes;
		}
	}
}
