/*
 * Reports the start of a VSS operation: the base gets the GUID and the backup set directory name,
 * then StartTime is set.
 */
using System;
using Melretro.Dorvetro.Shared.Service.Status;

namespace Melretro.Dorvetro.Shared.Service.Backup.VSS {
	[Serializable]
	public sealed class VssStartOperationStatus : StartOperationStatus {
		public VssStartOperationStatus(Guid operationGuid, DateTime startTime, string backupSetDirectoryName)
				: base(operationGuid, backupSetDirectoryName) {
			StartTime = startTime;
		}
	}
}
