/*
 * Holds the settings that VSS backup and restore operations share, on top of the management
 * OperationConfig. There are two ways to build it. The request-based constructor copies the backup
 * type, the last full backup set id and time, and the component list from a VssRequestConfig. The
 * other constructor starts from an existing OperationConfig for a dependent operation: it sets the
 * backup server and set directory and marks the operation as dependent. That second path keeps the
 * last-full-set details only when the backup type is Differential.
 */
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Shared.Service.Backup.VSS {
	[Serializable]
	public abstract class VssOperationConfig : OperationConfig {
		private VssBackupType backupType;
		/// <summary>
		/// Both lists are created once and are never replaced. Having no setters, callers change
		/// them through the returned IList.
		/// </summary>
		private readonly IList<VssComponent> components = new List<VssComponent>();
		private readonly IList<VssComponentDependency> remoteDependencies = new List<VssComponentDependency>();
		private bool isDependentOperation;
		private Guid lastFullBackupSetId;
		private DateTime lastFullBackupSetDateTime;
		private string lastFullBackupSetRoot;
		private string lastFullBackupSetDirectoryName;

		public VssBackupType BackupType {
			get { return backupType; }

			set { backupType = value; }
		}

		public IList<VssComponent> Components {
			get { return components; }
		}

		public IList<VssComponentDependency> RemoteDependencies {
			get { return remoteDependencies; }
		}

		public bool IsDependentOperation {
			get { return isDependentOperation; }

			set { isDependentOperation = value; }
		}

		public Guid LastFullBackupSetId {
			get { return lastFullBackupSetId; }

			set { lastFullBackupSetId = value; }
		}

		public DateTime LastFullBackupSetDateTime {
			get { return lastFullBackupSetDateTime; }

			set { lastFullBackupSetDateTime = value; }
		}

		public string LastFullBackupSetRoot {
			get { return lastFullBackupSetRoot; }

			set { lastFullBackupSetRoot = value; }
		}

		public string LastFullBackupSetDirectoryName {
			get { return lastFullBackupSetDirectoryName; }

			set { lastFullBackupSetDirectoryName = value; }
		}

		protected VssOperationConfig(VssRequestConfig requestConfig, string managementServiceName, int managementServiceTcpPort)
				: base(requestConfig, managementServiceName, managementServiceTcpPort) {
			backupType = requestConfig.BackupType;
			lastFullBackupSetId = requestConfig.LastFullBackupSetId;
			lastFullBackupSetDateTime = requestConfig.LastFullBackupSetDateTime;

			// Items are added one by one into this object's own list, so later adds to or removals
			// from the request's collection do not affect it.
			foreach (VssComponent requestConfigComponent in requestConfig.Components) {
				components.Add(requestConfigComponent);
			}
		}

		protected VssOperationConfig(OperationConfig operationConfig,
																VssBackupType backupType,
																string backupServerName,
																string backupSetDirectoryName,
																Guid lastFullBackupSetId,
																string lastFullBackupSetRoot,
																string lastFullBackupSetDirectoryName)
				: base(operationConfig) {
			this.backupType = backupType;
			BackupServerName = backupServerName;
			BackupSetDirectoryName = backupSetDirectoryName;
			// Only this constructor sets the flag. The request-based constructor leaves it false
			// unless the setter is used later.
			isDependentOperation = true;

			// For a Full backup, LastFullBackupSetId, Root and DirectoryName keep their field
			// defaults, and the passed values are ignored. Only Differential copies them.
			if (BackupType == VssBackupType.Differential) {
				LastFullBackupSetId = lastFullBackupSetId;
				LastFullBackupSetRoot = lastFullBackupSetRoot;
				LastFullBackupSetDirectoryName = lastFullBackupSetDirectoryName;
			}
		}
	}
}
