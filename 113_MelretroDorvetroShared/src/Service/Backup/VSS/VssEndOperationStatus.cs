/*
 * Reports the end of a VSS operation: the base gets the operation GUID, then the end time goes
 * into the inherited EndTime.
 */
using System;
using Melretro.Dorvetro.Shared.Service.Status;

namespace Melretro.Dorvetro.Shared.Service.Backup.VSS {
	[Serializable]
	public sealed class VssEndOperationStatus : EndOperationStatus {
		public VssEndOperationStatus(Guid operationGuid, DateTime endTime)
				: base(operationGuid) {
			EndTime = endTime;
		}
	}
}
