/*
 * Holds the settings shared by partial backup and restore operations, on top of the general
 * operation configuration. The constructor copies the backup set id, partial backup type and the
 * reference full backup's id and time from the incoming PartialOperationConfig. It also forces the
 * fastest compression level. The web counters and the URL list are filled in by callers while the
 * operation runs.
 */
using System;
using System.Collections.Generic;

using Microsoft.SharePoint.Administration;

using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
	/// <summary>
	/// Base class for internal partial backup and restore opperation configuration.
	/// </summary>
	/// <seealso cref="Melretro.Dorvetro.Service.Backup.InternalOperationConfig"/>
	internal abstract class InternalPartialOperationConfig : InternalOperationConfig
	{
		#region Fields
		/// <summary>
		/// This is the only settable field here. The reference full backup's id and time are fixed
		/// once construction ends.
		/// </summary>
		private Shared.PartialBackupType partialBackupType;
		private readonly Guid lastFullBackupSetId;
		private readonly DateTime lastFullBackupSetDateTime;
		#endregion

		#region Properties
		#region PartialBackupType
		/// <summary>
		/// Gets or sets the type of partial backup.
		/// </summary>
		internal Shared.PartialBackupType PartialBackupType
		{
			get { return partialBackupType; }
			set { partialBackupType = value; }
		}
		#endregion
		#region LastFullBackupSetId
		/// <summary>
		/// Gets the last full backup set id to which differential items will be compared.
		/// </summary>
		internal Guid LastFullBackupSetId
		{
			get { return lastFullBackupSetId; }
		}
		#endregion

		#region LastFullBackupSetDateTime
		/// <summary>
		/// Gets the last full backup set date time to which differential items will be compared.
		/// </summary>
		internal DateTime LastFullBackupSetDateTime
		{
			get { return lastFullBackupSetDateTime; }
		}
		#endregion

		#region TotalWebs
		/// <summary>
		/// Gets or sets the total number of unique web id's in the current operation.
		/// </summary>
		/// <value>The total number of unique webs.</value>
		internal long TotalWebs
		{
			// No range check is made here. Callers keep this count consistent with ProcessedWebs.
			get { return totalWebs; }
			set { totalWebs = value; }
		}
		private long totalWebs;
		#endregion

		#region ProcessedWebs
		/// <summary>
		/// Gets or sets the total number of unique webs who's items have already been processed in the current operation.
		/// </summary>
		/// <value>The total number of unique webs.</value>
		internal long ProcessedWebs
		{
			get { return processedWebs; }
			set { processedWebs = value; }
		}
		private long processedWebs;
		#endregion

		#region TargetObjectUrls
		/// <summary>
		/// Gets the target object urls.
		/// </summary>
		/// <value>The target object urls.</value>
		internal List<string> TargetObjectUrls
		{
			get
			{
				// The list is created on first access, so the property never returns null. Callers
				// add their URLs to this same instance.
				if (targetObjectUrls == null)
					targetObjectUrls = new List<string>();
				return targetObjectUrls;
			}
		}
		private List<string> targetObjectUrls;
		#endregion
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="InternalPartialOperationConfig"/> class.
		/// </summary>
		/// <param name="operationConfig">The operation config.</param>
		protected InternalPartialOperationConfig(Melretro.Dorvetro.Shared.Service.Backup.Partial.PartialOperationConfig operationConfig)
			: base(operationConfig)
		{
			// Set after the base constructor has run, so this value replaces whatever the base
			// stored for the backup set.
			base.OperationBackupSetGuid = operationConfig.OperationBackupSetGuid;
			this.partialBackupType = operationConfig.PartialBackupType;
			this.lastFullBackupSetId = operationConfig.LastFullBackupSetId;
			this.lastFullBackupSetDateTime = operationConfig.LastFullBackupSetDateTime;
			// BestSpeed overrides any compression level the base constructor chose, so every
			// partial operation compresses for speed.
			base.CompressionLevel = Melretro.IO.CompressionLevel.BestSpeed;
		}
		#endregion
	}
}
