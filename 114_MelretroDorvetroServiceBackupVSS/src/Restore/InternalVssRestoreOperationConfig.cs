/*
 * Holds the restore settings copied from a VssRestoreOperationConfig, layered on the shared
 * operation settings from the base class. The restore type and overwrite flag are fixed at
 * construction. The file-copy path and the related differential backup set fields can be replaced
 * later through their setters. Two derived properties read those differential fields: one joins
 * root and directory name into a path, the other tells whether a related set id is present.
 */
using System;
using System.IO;

using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;

namespace Melretro.Dorvetro.Service.Backup.VSS.Restore
{
	internal sealed class InternalVssRestoreOperationConfig : InternalVssOperationConfig
	{
		#region Members
		private readonly VssRestoreType restoreType;
		private readonly bool overwrite;

		private string fileCopyRestorePath;

		private Guid relatedDifferentialBackupSetId;
		private string relatedDifferentialBackupSetRoot;
		private string relatedDifferentialBackupSetDirectoryName;
		#endregion

		#region Properties
		public VssRestoreType RestoreType
		{
			get
			{
				return restoreType;
			}
		}

		public bool Overwrite
		{
			get
			{
				return overwrite;
			}
		}

		public Guid RelatedDifferentialBackupSetId
		{
			get
			{
				return relatedDifferentialBackupSetId;
			}

			set
			{
				relatedDifferentialBackupSetId = value;
			}
		}

		public string RelatedDifferentialBackupSetRoot
		{
			get
			{
				return relatedDifferentialBackupSetRoot;
			}

            set
            {
                relatedDifferentialBackupSetRoot = value;
            }
		}

		public string RelatedDifferentialBackupSetDirectoryName
		{
			get
			{
				return relatedDifferentialBackupSetDirectoryName;
			}

            set
            {
                relatedDifferentialBackupSetDirectoryName = value;
            }
		}

		/// <summary>
		/// Yields a path only when both parts are non-empty, e.g. root "D:\Backups" and name "Set1"
		/// give "D:\Backups\Set1"; if either part is null or empty the result is null rather than a
		/// partial path.
		/// </summary>
		public string RelatedDifferentialBackupSetDirectory
		{
			get
			{
                if (string.IsNullOrEmpty(relatedDifferentialBackupSetRoot) == false && string.IsNullOrEmpty(relatedDifferentialBackupSetDirectoryName) == false)
                {
                    return Path.Combine(relatedDifferentialBackupSetRoot, relatedDifferentialBackupSetDirectoryName);
                }
                else
                {
                    return null;
                }
			}
        }

        /// <summary>
        /// Depends only on the id, so it can be true while RelatedDifferentialBackupSetDirectory is
        /// still null because root or name is missing.
        /// </summary>
        public bool HasRelatedDifferentialRestore
        {
            get
            {
                if (relatedDifferentialBackupSetId != Guid.Empty)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public string FileCopyRestorePath
		{
			get
			{
				return fileCopyRestorePath;
			}

			set
			{
				fileCopyRestorePath = value;
			}
		}
		#endregion

		#region Constructor
        /// <summary>
        /// Each restore field is copied once from the public config, so later changes to that
        /// object do not reach this instance.
        /// </summary>
        internal InternalVssRestoreOperationConfig(VssRestoreOperationConfig restoreConfig)
            : base(restoreConfig)
		{
			restoreType = restoreConfig.RestoreType;
            overwrite = restoreConfig.Overwrite;

			fileCopyRestorePath = restoreConfig.FileCopyRestorePath;

			relatedDifferentialBackupSetId = restoreConfig.RelatedDifferentialBackupSetId;
			relatedDifferentialBackupSetRoot = restoreConfig.RelatedDifferentialBackupSetRoot;
			relatedDifferentialBackupSetDirectoryName = restoreConfig.RelatedDifferentialBackupSetDirectoryName;
		}
		#endregion
	}
}
