/*
 * Maps each row of the InstanceEntityView SQL source onto a tenant data entity of plain properties
 * keyed by Id.
 */
namespace Brabefen.Cloud.Core.Server
{
	using Brabefen.Cloud.Core.Server.Interfaces;
	using Brabefen.Cloud.Core.Server.Models;
	using Brabefen.Cloud.Core.Server.Storage;
	using System;

	[SqlTable("InstanceEntityView")]
	public class FlowInstance : SimpleTenantDataEntity, ITenantDataEntity
	{
		/// <summary>
		/// The SqlKey attribute marks Id as the row's key.
		/// </summary>
		[SqlKey]
		public Guid Id { get; set; }
		public long Version { get; set; }
		/// <summary>
		/// Nullable, so a row may carry no timer value.
		/// </summary>
		public DateTime? PendingTimer { get; set; }
		public Guid WorkflowHostType { get; set; }
		public string SuspensionExceptionName { get; set; }
		public string SuspensionReason { get; set; }
		public string BlockingBookmarks { get; set; }
		public string LastMachineRunOn { get; set; }
		public string ExecutionStatus { get; set; }
		public bool IsInitialized { get; set; }
		public bool IsSuspended { get; set; }
		public bool IsReadyToRun { get; set; }
		public bool IsCompleted { get; set; }
		/// <summary>
		/// Nullable, so a row may have no lock owner id.
		/// </summary>
		public long? SurrogateLockOwnerId { get; set; }
	}
}
