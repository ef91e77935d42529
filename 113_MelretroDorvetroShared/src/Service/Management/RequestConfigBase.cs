using System.Collections.Generic;
using Melretro.IO;
using Melretro.Dorvetro.Shared.Service.Management.Schedule;
using Melretro.Dorvetro.Shared.Service.Management.Alerting;
using System;
using System.Runtime.Serialization;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    /// <summary>
    /// Base class for AE and Partial config objects
    /// </summary>
    [Serializable]
    [KnownType("GetServiceModelKnownTypes")]
    public abstract class RequestConfigBase
    {
        #region Private fields

        private System.Guid _RequestGuid = System.Guid.NewGuid();
        private System.Guid _RequestExecutionGuid = System.Guid.Empty;
        private readonly OperationType _OperationType;
        private ScheduleBase _DifferentialSchedule;
        private DateTime? _NextDiffExecutionDate;
        private bool _SaveAllowed = true;
        private System.Guid _DependentRequestGuid = System.Guid.Empty;
        private AlertConfig _AlertConfig;
        private DateTime _LastModifiedDate;
        private readonly RequestSourceType _RequestSource;
        private bool _IsAdhoc;
        private CompressionLevel compressionLevel;
        private EncryptionType encryptionType = EncryptionType.NONE;
        private bool enableExecuteScripts;
		private string privateKey;
        private StorageOptions storageOptions;
        private Guid farmId;
        #endregion

        /// <summary>
        /// Establish value of base common properties.
        /// RequestType, OperationType, RequestSource, RequestBackupSetRoot will then not be changed
        /// </summary>
        /// <param name="requestType">The request type</param>
        /// <param name="operationType">The type of operation</param>
        /// <param name="requestBackupSetRoot">The backup set root</param>
        /// <param name="username">Name of the user</param>
        /// <param name="requestSource">The request source</param>
        protected RequestConfigBase(RequestType requestType, OperationType operationType, StorageOptions storageOptions, string requestBackupSetRoot, string username, RequestSourceType requestSource, Guid farmId)
        {
            _RequestSource = requestSource;
            this.RequestType = requestType;
            _OperationType = operationType;
            Username = username;
            this.farmId = farmId;

            if (this is VssRequestConfig)
                compressionLevel = CompressionLevel.BestCompression;
            else if (this is PartialRequestConfig)
                compressionLevel = CompressionLevel.NoCompression;

            encryptionType = EncryptionType.NONE;

            this.storageOptions = storageOptions ?? new DiskStorageOptions();

            this.RequestBackupSetRoot = this.storageOptions.StorageType == StorageDevice.TAPE ? @"\" : requestBackupSetRoot;
        }

        #region Public properties

        /// <summary>
        /// Guid for backup request
        /// </summary>
        public System.Guid RequestGuid
        {
            get { return _RequestGuid; }
            set { _RequestGuid = value; }
        }

        /// <summary>
        /// Guid of the request execution
        /// </summary>
        public System.Guid RequestExecutionGuid
        {
            get { return _RequestExecutionGuid; }
            set { _RequestExecutionGuid = value; }
        }

        /// <summary>
        /// Guid of the backup request being edited or restored
        /// </summary>
        public System.Guid RequestBackupSetGuid { get; set; }

        /// <summary>
        /// Operation Type of this request (Backup|Restore)
        /// </summary>
        public OperationType OperationType
        {
            get { return _OperationType; }
        }

        /// <summary>
        /// Name of request
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Human-readable description of request
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Schedule of request
        /// </summary>
        public ScheduleBase Schedule { get; set; }

        /// <summary>
        /// Schedule of diff request
        /// </summary>
        public ScheduleBase DifferentialSchedule
        {
            get { return _DifferentialSchedule; }
            set { _DifferentialSchedule = value; }
        }

        /// <summary>
        /// Root directory name of file system share where 
        ///		backup set is/will be located
        /// </summary>
        public string RequestBackupSetRoot { get; set; }

        /// <summary>
        /// Request type
        /// </summary>
        public RequestType RequestType { get; set; }

        /// <summary>
        /// Name of account of person requesting 
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Date of last execution of request
        /// </summary>
        public Nullable<System.DateTime> LastExecutionDate { get; set; }

        /// <summary>
        /// Date of last invocation of diff request - in support of AE with differential automanage
        /// </summary>
        public Nullable<System.DateTime> LastDiffExecutionDate { get; set; }

        /// <summary>
        /// Status of last execution
        /// </summary>
        public Nullable<OperationStatusCode> LastExecutionStatus { get; set; }

        /// <summary>
        /// Status of last diff
        /// </summary>
        public Nullable<OperationStatusCode> LastDiffExecutionStatus { get; set; }

        /// <summary>
        /// Datetime of next scheduled execution
        /// </summary>
        public Nullable<System.DateTime> NextExecutionDate { get; set; }

        /// <summary>
        /// Datetime of next scheduled diff execution, as computed from 
        /// last execution, differential schedule and date grooming
        /// </summary>
        public Nullable<DateTime> NextDiffExecutionDate
        {
            get { return _NextDiffExecutionDate; }
            set { _NextDiffExecutionDate = value; }
        }

        /// <summary>
        /// Flag that is set during Groom, so that request will not be deleted 
        /// during the process of restoring from a dependent processed when 
        /// setting up for Groom.
        /// </summary>
        public bool SaveAllowed
        {
            get { return _SaveAllowed; }
            set { _SaveAllowed = value; }
        }

        /// <summary>
        /// Used when one request's execution is dependent on the status of another process,
        /// such as a restore to be run after backup set is complete.
        /// 
        /// Initialized to Guid.Empty.
        /// </summary>
        public System.Guid DependentRequestGuid
        {
            get { return _DependentRequestGuid; }
            set { _DependentRequestGuid = value; } 
        }

        public AlertConfig AlertConfig 
        {
            get {return _AlertConfig; }
            set { _AlertConfig = value; }
        }

        /// <summary>
        /// Datetime that the request was last updated in the database
        /// </summary>
        public DateTime LastModifiedDate
        {
            get { return _LastModifiedDate; }
            set { _LastModifiedDate = value; }
        }

        /// <summary>
        /// Source that requests the backup, GUI Only for MSFT SCE 
        /// </summary>
        public RequestSourceType RequestSource
        {
            get { return _RequestSource; }
        }

        /// <summary>
        /// Flag to determine if a request is "fire-and-forget"
        /// i.e. adhoc, not based on a request, doesn't trigger
        /// the need to spawn a repository thread
        /// </summary>
        public bool IsAdhoc
        {
            get { return _IsAdhoc; }
            set { _IsAdhoc = value; }
        }

        public CompressionLevel CompressionLevel
        {
            get{return this.compressionLevel;}
            set { this.compressionLevel = value; }
        }

        public EncryptionType EncryptionType
        {
            get { return this.encryptionType; }
            set { this.encryptionType = value; }
        }

        public string PrivateKey
        {
            get
            {
                return this.privateKey;
            }
            set
            {
                this.privateKey = value;
            }
        }

        /// <summary>
        /// Storage Device Object
        /// </summary>
        public StorageOptions StorageOptions
        {
            get { return this.storageOptions; }
            set { this.storageOptions = value; }
        }

        public Guid FarmId
        {
            get { return this.farmId; }
            set { this.farmId = value; }
        }


        #endregion

        private static IEnumerable<Type> GetServiceModelKnownTypes()
        {
            return new[] { typeof(PartialBackupRequestConfig), typeof(PartialRestoreRequestConfig), typeof(VssBackupRequestConfig), typeof(VssRestoreRequestConfig) , typeof(CdbMountRequestConfig), typeof(CdbPartialRestoreRequestConfig)};
        }
    }
}
