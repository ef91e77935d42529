/*
 * A VSS-specific submit-operations status. It adds no members and passes only the operation GUID
 * to its base.
 */
using System;
using Melretro.Dorvetro.Shared.Service.Status;

namespace Melretro.Dorvetro.Shared.Service.Backup.VSS {
	[Serializable]
	public sealed class VssSubmitOperationsOperationStatus : SubmitOperationsOperationStatus {
		public VssSubmitOperationsOperationStatus(Guid operationGuid)
				: base(operationGuid) {}
	}
}
