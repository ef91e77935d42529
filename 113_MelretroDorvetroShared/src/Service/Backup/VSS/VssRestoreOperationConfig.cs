/*
 * Adds what a restore needs to the shared VSS settings: restore type, overwrite flag, file-copy
 * restore path, and the id, root and directory name of a related differential backup set. The
 * request-based constructor copies all of these from a VssRestoreRequestConfig. The
 * dependent-operation constructor sets only the related-differential fields, so restore type and
 * overwrite stay at their defaults. RelatedDifferentialBackupSetDirectory joins root and directory
 * name into one path.
 */
using System;
using System.IO;
using Melretro.Dorvetro.Shared.Service.Management;

namespace Melretro.Dorvetro.Shared.Service.Backup.VSS {
	[Serializable]
	public sealed class VssRestoreOperationConfig : VssOperationConfig {
		/// <summary>
		/// Restore type and overwrite are readonly and fixed by the constructor, while the other
		/// restore fields stay settable.
		/// </summary>
		private readonly VssRestoreType restoreType;
		private readonly bool overwrite;
		private string fileCopyRestorePath;
		private Guid relatedDifferentialBackupSetId;
		private string relatedDifferentialBackupSetRoot;
		private string relatedDifferentialBackupSetDirectoryName;

		public VssRestoreType RestoreType {
			get { return restoreType; }
		}

		public bool Overwrite {
			get { return overwrite; }
		}

		public Guid RelatedDifferentialBackupSetId {
			get { return relatedDifferentialBackupSetId; }

			set { relatedDifferentialBackupSetId = value; }
		}

		public string RelatedDifferentialBackupSetRoot {
			get { return relatedDifferentialBackupSetRoot; }

			set { relatedDifferentialBackupSetRoot = value; }
		}

		public string RelatedDifferentialBackupSetDirectoryName {
			get { return relatedDifferentialBackupSetDirectoryName; }

			set { relatedDifferentialBackupSetDirectoryName = value; }
		}

		public string RelatedDifferentialBackupSetDirectory {
			get {
				// Both parts must be non-empty. For example, root "D:\Sets" with name "Set1" gives
				// "D:\Sets\Set1" on Windows, while a null or empty part returns null rather than a
				// partial path.
				if (!string.IsNullOrEmpty(relatedDifferentialBackupSetRoot) && !string.IsNullOrEmpty(relatedDifferentialBackupSetDirectoryName)) {
					return Path.Combine(relatedDifferentialBackupSetRoot, relatedDifferentialBackupSetDirectoryName);
				}

				return null;
			}
		}

		public string FileCopyRestorePath {
			get { return fileCopyRestorePath; }

			set { fileCopyRestorePath = value; }
		}

		public VssRestoreOperationConfig(VssRestoreRequestConfig requestConfig, string managementServiceName, int managementServiceTcpPort)
				: base(requestConfig, managementServiceName, managementServiceTcpPort) {
			restoreType = requestConfig.RestoreType;
			overwrite = requestConfig.Overwrite;
			// BackupSetDirectoryName lives on the base config. It is filled here from the request
			// because the VssOperationConfig request constructor does not set it.
			BackupSetDirectoryName = requestConfig.BackupSetDirectoryName;
			fileCopyRestorePath = requestConfig.FileCopyRestorePath;
			relatedDifferentialBackupSetId = requestConfig.RelatedDifferentialBackupSetId;
			relatedDifferentialBackupSetRoot = requestConfig.RelatedDifferentialBackupSetRoot;
			relatedDifferentialBackupSetDirectoryName = requestConfig.RelatedDifferentialBackupSetDirectoryName;
		}

		public VssRestoreOperationConfig(OperationConfig operationConfig,
																		VssBackupType vssBackupType,
																		string backupServerName,
																		string backupSetDirectoryName,
																		Guid lastFullBackupSetId,
																		string lastFullBackupSetRoot,
																		string lastFullBackupSetDirectoryName,
																		Guid relatedDifferentialBackupSetId,
																		string relatedDifferentialBackupSetRoot,
																		string relatedDifferentialBackupSetDirectoryName)
				: base(operationConfig, vssBackupType, backupServerName, backupSetDirectoryName, lastFullBackupSetId, lastFullBackupSetRoot, lastFullBackupSetDirectoryName) {
			// These run after the base constructor's Differential check and are copied whatever
			// the backup type.
			RelatedDifferentialBackupSetId = relatedDifferentialBackupSetId;
			RelatedDifferentialBackupSetRoot = relatedDifferentialBackupSetRoot;
			RelatedDifferentialBackupSetDirectoryName = relatedDifferentialBackupSetDirectoryName;
		}
	}
}
