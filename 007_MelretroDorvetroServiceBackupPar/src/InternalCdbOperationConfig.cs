/*
 * Adapts the public CdbOperationConfig for CDB operations: the constructor copies the backup set
 * GUID, the mount type and the last full backup set identity, and it forces Normal compression.
 * The object also carries mutable progress state (TotalWebs, ProcessedWebs and PercentComplete)
 * plus a target URL list, which operations update and the status factory reads.
 */
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.IO;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
    internal abstract class InternalCdbOperationConfig : InternalOperationConfig
    {
        private CdbMountType cdbMountType;
        /// <summary>
        /// Readonly, so the last full backup set identity is fixed at construction and cannot
        /// change during the operation.
        /// </summary>
        private readonly Guid lastFullBackupSetId;
        private readonly DateTime lastFullBackupSetDateTime;
        private long totalWebs;
        private long processedWebs;
        private List<string> targetObjectUrls;
        /// <summary>
        /// Backs PercentComplete, which the factory copies into Progress statuses; nothing here
        /// limits it to the range 0 through 100.
        /// </summary>
        private int percentComplte;

        internal CdbMountType CDBMountType
        {
            get { return cdbMountType; }
            set { cdbMountType = value; }
        }

        internal Guid LastFullBackupSetId
        {
            get { return lastFullBackupSetId; }
        }

        internal DateTime LastFullBackupSetDateTime
        {
            get { return lastFullBackupSetDateTime; }
        }

        internal long TotalWebs
        {
            get { return totalWebs; }
            set { totalWebs = value; }
        }

        internal long ProcessedWebs
        {
            get { return processedWebs; }
            set { processedWebs = value; }
        }

        internal List<string> TargetObjectUrls
        {
            get
            {
                // The list is created on first read, so the getter never returns null; because
                // there is no setter, callers fill that same list in place.
                if (targetObjectUrls == null)
                {
                    targetObjectUrls = new List<string>();
                }
                return targetObjectUrls;
            }
        }

        internal int PercentComplete
        {
            get { return percentComplte; }
            set { percentComplte = value; }
        }


        protected InternalCdbOperationConfig(CdbOperationConfig operationConfig)
            : base(operationConfig)
        {
            // Copy the operation backup set GUID because otherwise it will always be emtpy.
            OperationBackupSetGuid = operationConfig.OperationBackupSetGuid;

            // These assignments run after the base constructor, so they override whatever it set
            // for the same properties.
            CDBMountType = operationConfig.CdbMountType;
            lastFullBackupSetId = operationConfig.LastFullBackupSetId;
            lastFullBackupSetDateTime = operationConfig.LastFullBackupSetDateTime;

            // Compression is now always on for CDB operations.  We pretend like the
            // configuration set by the Mgmt Service was not. 
            CompressionLevel = CompressionLevel.Normal;
        }
    }
}
