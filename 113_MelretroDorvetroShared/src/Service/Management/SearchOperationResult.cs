/*
 * Carries one operation from the service to the UI as a flat set of values. Each property except
 * CdbRequestType has a private setter and is assigned only by the constructor, so after
 * construction most values are read-only to callers. Metrics come in as an already built
 * OperationMetrics; nothing is computed here.
 */
using Melretro.IO;
namespace Melretro.Dorvetro.Shared.Service.Management
{
    /// <summary>
    /// Class as DTO to move operation info from the service to UI.
    /// </summary>
    [System.Serializable]
    public class SearchOperationResult
    {
        public System.Guid OperationGuid { get; private set; }
        public System.Guid RequestExecutionGuid { get; private set; }
        /// <summary>
        /// Nullable, so an operation can be carried without an owning request.
        /// </summary>
        public System.Nullable<System.Guid> RequestGuid { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public OperationType OperationType { get; private set; }
        public OperationStatusCode OperationStatusCode { get; private set; }
        public System.Guid BackupSetGuid { get; private set; }
        /// <summary>
        /// Kept as a raw int code rather than an enum; readers must map the number themselves, and
        /// RestoreType works the same way.
        /// </summary>
        public int BackupType { get; private set; }
        public System.DateTime StartDatetime { get; private set; }
        /// <summary>
        /// Null means the operation has not ended. OperationMetrics treats a missing end date the
        /// same way, holding a computed 100 percent at 0.999 and measuring throughput up to UtcNow.
        /// </summary>
        public System.Nullable<System.DateTime> EndDatetime { get; private set; }
        public System.Nullable<System.Guid> LastFullBackupSetGuid { get; private set; }
        public System.DateTime LastModifiedDate { get; private set; }
        public RequestSourceType RequestSource { get; private set; }
        public bool IsAdhoc { get; private set; }
        public bool ChangesDuringBackup { get; private set; }

        public OperationMetrics OperationMetrics { get; private set; }
        public string ServerName { get; private set; }
        public bool HasSelectedComponents { get; private set; }
        public bool BackupFarmConfiguration { get; private set; }

        public bool IsDependentOperation { get; private set; }

        public System.Nullable<System.Guid> DependentRequestGuid { get; private set; }
        public RequestType RequestType { get; private set; }
        public int RestoreType { get; private set; }
        public bool Overwrite { get; private set; }

        /// <summary>
        /// The only public setter, and the constructor does not assign it, so it keeps the enum's
        /// zero value unless a caller sets it later.
        /// </summary>
        public CdbRestoreSourceType CdbRequestType { get; set; }

        /// <summary>
        /// Copies 25 positional parameters straight into properties. Runs of parameters share a
        /// type, such as the three Guids at the start and the three bools from
        /// hasSelectedComponents on, so swapped arguments still compile.
        /// </summary>
        public SearchOperationResult(System.Guid operationGuid, System.Guid requestExecutionGuid, System.Nullable<System.Guid> requestGuid, string name, string description, OperationType operationType, OperationStatusCode operationStatusCode,
            System.Guid backupSetGuid, int backupType,
            System.DateTime startDatetime,System.Nullable<System.DateTime> endDatetime,
            System.Nullable<System.Guid> lastFullBackupSetGuid, System.DateTime lastModifiedDate, RequestSourceType requestSource, bool isAdhoc,
            bool changesDuringBackup, OperationMetrics operationMetrics,string serverName,
            bool hasSelectedComponents, bool backupFarmConfiguration, bool isDependentOperation,
            System.Nullable<System.Guid> dependentRequestGuid, RequestType requestType, int restoreType, bool overwrite)
        {
            OperationGuid = operationGuid;
            RequestExecutionGuid = requestExecutionGuid;
            RequestGuid = requestGuid;
            Name = name;
            Description = description;
            OperationType = operationType;
            OperationStatusCode = operationStatusCode;
            BackupSetGuid = backupSetGuid;
            BackupType = backupType;
            StartDatetime = startDatetime;
            EndDatetime = endDatetime;
            LastFullBackupSetGuid = lastFullBackupSetGuid;
            LastModifiedDate = lastModifiedDate;
            RequestSource = requestSource;
            IsAdhoc = isAdhoc;
            ChangesDuringBackup = changesDuringBackup;
            OperationMetrics = operationMetrics;
            ServerName = serverName;
            HasSelectedComponents = hasSelectedComponents;
            BackupFarmConfiguration = backupFarmConfiguration;
            IsDependentOperation = isDependentOperation;
            DependentRequestGuid = dependentRequestGuid;
            RequestType = requestType;
            RestoreType = restoreType;
            Overwrite = overwrite;
        }
    }
}
