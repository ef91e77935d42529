/*
 * Provides the shared base for snapshot backup and restore engines, which derived classes build
 * on. The constructor opens a storage session from the operation's storage options, and
 * InitializeCopyEngine creates a copy engine from that session. That engine's progress events
 * refresh the operation's compressed and uncompressed byte counts. Derived engines fill the local
 * and remote component lists and remote configs, then call the helpers here to report warnings,
 * decide whether a snapshot is needed, submit remote jobs and load the last full backup's
 * metadata. Dispose releases the copy engine and then closes the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;

using Melretro.Dorvetro.Service;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.VSS.Writers;
using Melretro.IO;
using Melretro.IO.Compression;
using Melretro.Dorvetro.Service.Backup.VSS.Backup;
using Melretro.Dorvetro.Service.Backup.VSS.Helpers;

namespace Melretro.Dorvetro.Service.Backup.VSS
{
    /// <summary>
    /// Owns both the storage session and the copy engine, so every instance must be disposed to
    /// close the session.
    /// </summary>
    internal abstract class VssEngineBase : IDisposable
    {
        #region Nested class
        /// <summary>
        /// Adapts the last full backup set's directory path and name from the operation config to
        /// IBackupSetInfo. Both values are copied once at construction, so later config changes are
        /// not seen.
        /// </summary>
        class LastBackupSetInfo : IBackupSetInfo
        {
            readonly string _BackupSetDirectoryName;
            readonly string _BackupSetDirectory;

            public LastBackupSetInfo(InternalVssOperationConfig operation)
            {
                this._BackupSetDirectory = operation.LastFullBackupSetDirectory;
                this._BackupSetDirectoryName = operation.LastFullBackupSetDirectoryName;
            }

            #region IBackupSetInfo Members

            public string BackupSetDirectoryName
            {
                get { return _BackupSetDirectoryName; }
            }

            public string BackupSetDirectory
            {
                get { return _BackupSetDirectory; }
            }

            #endregion
        }
        #endregion

        readonly BinaryFormatter binaryFormatter = new BinaryFormatter();
        /// <summary>
        /// Every config, byte counter and message list reached through the properties below belongs
        /// to this operation.
        /// </summary>
        private readonly VssOperation operation;
        private CopyEngineBase copyEngine;
        private readonly StorageSession storageSession;

        /// <summary>
        /// Derived classes fill these two lists; the typed getters below filter them on every call.
        /// </summary>
        private readonly List<VssComponent> localSelectedComponents = new List<VssComponent>();
        private readonly List<VssComponent> remoteSelectedComponents = new List<VssComponent>();
        VssBackupSetMetadata backupSetMetadata;
        /// <summary>
        /// Keyed by remote server name; SendRemoteOperationConfigs sends one config per entry.
        /// </summary>
        private readonly Dictionary<string, VssOperationConfig> remoteOperationConfigs = new Dictionary<string, VssOperationConfig>();
        private readonly Dictionary<string, IList<VssComponent>> remoteOperationComponents = new Dictionary<string, IList<VssComponent>>();

        #region Constructors
        /// <summary>
        /// The storage session is opened here, before any copy engine exists, because
        /// InitializeCopyEngine and GetLastFullBackupSetMetadata both work through it.
        /// </summary>
        protected VssEngineBase(VssOperation operation)
        {
            this.operation = operation;
            storageSession = StorageSessionFactory.InitializeStorageSession(this.operation.OperationConfig.StorageOptions, false);
        }
        #endregion

        #region Properties
        protected VssOperation Operation
        {
            get { return operation; }
        }

        internal InternalVssOperationConfig OperationConfig
        {
            get { return Operation.OperationConfig; }
        }

        /// <summary>
        /// Assigning through this setter does not attach the progress handler, while
        /// InitializeCopyEngine does.
        /// </summary>
        protected CopyEngineBase CopyEngine
        {
            get { return copyEngine; }
            set { copyEngine = value; }
        }

        protected BinaryFormatter BinaryFormatter
        {
            get { return binaryFormatter; }
        }

        protected VssBackupSetMetadata BackupSetMetadata
        {
            get { return backupSetMetadata; }
            set { backupSetMetadata = value; }
        }

        protected List<VssComponent> LocalSelectedComponents
        {
            get { return localSelectedComponents; }
        }

        protected List<VssComponent> RemoteSelectedComponents
        {
            get { return remoteSelectedComponents; }
        }

        /// <summary>
        /// Each call builds a new filtered list, so adding to the result does not change
        /// localSelectedComponents.
        /// </summary>
        protected List<VssWriterComponent> LocalSelectedWriterComponents
        {
            get { return localSelectedComponents.OfType<VssWriterComponent>().ToList(); }
        }

        protected List<VssNonWriterComponent> LocalSelectedNonWriterComponents
        {
            get { return localSelectedComponents.OfType<VssNonWriterComponent>().ToList(); }
        }

        protected List<VssWriterComponent> RemoteSelectedWriterComponents
        {
            get { return remoteSelectedComponents.OfType<VssWriterComponent>().ToList(); }
        }

        protected Dictionary<string, VssOperationConfig> RemoteOperationConfigs
        {
            get { return remoteOperationConfigs; }
        }

        protected Dictionary<string, IList<VssComponent>> RemoteOperationComponents
        {
            get { return remoteOperationComponents; }
        }

        /// <summary>
        /// Messages added here go straight into the operation's own list.
        /// </summary>
        internal IList<OperationMessage> OperationMessages
        {
            get
            {
                return operation.OperationMessages;
            }
        }

        internal StorageSession StorageSession
        {
            get { return storageSession; }
        }
        #endregion

        /// <summary>
        /// When an exception is given, the full exception goes to the log and only its message is
        /// appended to the recorded text. For example, "Copy failed" with an exception message
        /// "Access denied" becomes "Copy failed The exception message is: Access denied.". Every
        /// warning is recorded with the same fixed code at Warning level.
        /// </summary>
        protected void ReportWarning(string message, Exception ex = null)
        {
            if (ex != null)
            {
                Logger.Instance.Warn(message, ex);
                message = string.Format("{0} The exception message is: {1}.", message, ex.Message);
            }
            else
            {
                Logger.Instance.Warn(message);
            }
            
            OperationMessage opMessage = new OperationMessage(1210110, message, OperationMessageLevel.Warning);
            OperationMessages.Add(opMessage);
        }

        /// <summary>
        /// A dependent operation always needs a snapshot. Otherwise a snapshot is needed only if
        /// some selected component is not an app-service non-writer component with an empty
        /// DatabaseComponent. For example, with 3 selected components of which 2 are such
        /// components, 2 &lt; 3 returns true. If all 3 are such components, or nothing is selected
        /// (0 &lt; 0), it returns false.
        /// </summary>
        protected bool CheckIfVssOperationIsNeeded()
        {
            if (OperationConfig.IsDependentOperation)
            {
                return true;
            }

            int numberOfDatabaseComponents = OperationConfig.Components.OfType<VssAppServiceNonWriterComponent>()
                .Count(c => c.Selected && !c.DatabaseComponent.Any());

            if (numberOfDatabaseComponents < OperationConfig.Components.Count(c => c.Selected))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each error becomes a separate warning, and none of them stops the operation.
        /// </summary>
        protected void ReportBackupRestoreErrors(IEnumerable<string> errorList)
        {
            foreach (string backupError in errorList)
            {
                ReportWarning(backupError);
            }
        }

        /// <summary>
        /// Nothing is sent unless the service config's SendStatus flag is set. In that case each
        /// remote server gets its own submit-operations status holding just its one config.
        /// </summary>
        protected void SendRemoteOperationConfigs(InternalVssOperationConfig localOperationConfig)
        {
            //Send out the operations to the remote servers
            foreach(KeyValuePair<string, VssOperationConfig> entry in RemoteOperationConfigs)
            {
                string remoteServerName = entry.Key;
                VssOperationConfig remoteOperation = entry.Value;

                if (VssSPProtectionProvider.ProviderConfig.ServiceConfig.SendStatus)
                {
                    VssSubmitOperationsOperationStatus nestedOperationsStatus = (VssSubmitOperationsOperationStatus)VssOperationStatusFactory.Create(OperationStatusType.SubmitOperations, localOperationConfig);
                    nestedOperationsStatus.Operations.Add(remoteOperation);
                    // The remote operation's GUID is registered as waiting before the status is
                    // submitted to the management service named in the local config.
                    OperationManager.Instance.AddWaitingOperation(remoteOperation.OperationGuid);
                    VssSPProtectionProvider.Instance.OnStatusSubmitted(nestedOperationsStatus, localOperationConfig.ManagementServiceName);

                    // The debug log lists the names of the remote dependencies sent to each
                    // server.
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(string.Format("Sending remote operation to server {0} for the following dependencies:", remoteServerName));
                    foreach (var component in remoteOperation.RemoteDependencies)
                    {
                        sb.AppendLine(component.Name);
                    }
                    Logger.Instance.Debug(sb.ToString());
                }
            }
        }

        /// <summary>
        /// During a backup, bytes read are uncompressed source data and bytes written are
        /// compressed output. A restore reverses this, so the mapping is swapped. For any other
        /// operation type the counters stay as they are.
        /// </summary>
        protected void ThreadMonitor_ProgressUpdated(object sender, EventArgs e)
        {
            if (Operation.OperationConfig.OperationType == OperationType.Backup)
            {
                Operation.OperationConfig.UncompressedBytes = copyEngine.ThreadMonitor.TotalBytesRead;
                Operation.OperationConfig.CompressedBytes = copyEngine.ThreadMonitor.TotalBytesWritten;
            }
            else if (Operation.OperationConfig.OperationType == OperationType.Restore)
            {
                Operation.OperationConfig.CompressedBytes = copyEngine.ThreadMonitor.TotalBytesRead;
                Operation.OperationConfig.UncompressedBytes = copyEngine.ThreadMonitor.TotalBytesWritten;
            }
        }

        /// <summary>
        /// Requires a differential backup with a non-empty LastFullBackupSetId and throws
        /// PBException otherwise. The backup set directory is opened on the storage session before
        /// its metadata is read. The metadata is read as a Full backup and stored in
        /// OperationConfig.LastFullBackupSetMetadata.
        /// </summary>
        protected void GetLastFullBackupSetMetadata()
        {
            if (OperationConfig.BackupType != VssBackupType.Differential)
                throw new PBException("Cannot get last full backup set metadata for operation that is not differential");

            if (OperationConfig.LastFullBackupSetId == Guid.Empty)
                throw new PBException("Last full backup set ID must be set before last full backup set metadata can be retrieved");

            SharedHelper.OpenBackupSetDirectory(storageSession, OperationConfig.LastFullBackupSetDirectory);

            VssEngineBase.LastBackupSetInfo lastBackupSetInfo = new LastBackupSetInfo(OperationConfig);

            OperationConfig.LastFullBackupSetMetadata = VssBackupSetHelper.GetVssBackupSetMetadata(
                storageSession,
                OperationConfig.BackupServerName,
                lastBackupSetInfo,
                OperationConfig.LastFullBackupSetId,
                OperationConfig.IsDependentOperation,
                VssBackupType.Full);
        }

        /// <summary>
        /// The engine is rooted at the request's backup set root, and it also takes the
        /// no-buffering and wait-for-close flags from the backup server's service config. The
        /// progress handler is attached here, and Dispose detaches it.
        /// </summary>
        protected void InitializeCopyEngine(CompressorMode compressorMode, CompressionLevel compressionLevel, int numCompressorThreads, EncryptionType encryptionType, string encryptionKey, int fileCopierBufferSize)
        {
            copyEngine = storageSession.CreateCopyEngine(OperationConfig.RequestBackupSetRoot, compressorMode, compressionLevel, numCompressorThreads,
                encryptionType, encryptionKey, fileCopierBufferSize, BackupServer.Instance.ServiceConfig.FileOpenNoBuffering, BackupServer.Instance.ServiceConfig.WaitForDestinationFileClose);
            copyEngine.ThreadMonitor.ProgressUpdated += new EventHandler(ThreadMonitor_ProgressUpdated);
        }

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            
            // This object will be cleaned up by the Dispose method.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Makes later Dispose calls do nothing, so the engine is not disposed and the session not
        /// closed twice.
        /// </summary>
        private bool disposed = false;
        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the 
        // runtime from inside the finalizer and you should not reference 
        // other objects. Only unmanaged resources can be disposed.
        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!disposed)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    if (copyEngine != null)
                    {
                        // The handler is removed before the engine is disposed so that no more
                        // progress events reach this object. A new delegate for the same method
                        // and target matches the one added earlier.
                        copyEngine.ThreadMonitor.ProgressUpdated -= new EventHandler(ThreadMonitor_ProgressUpdated);
                        copyEngine.Dispose();
                    }

                    if (storageSession != null)
                    {
                        // The session is closed only after the copy engine built from it has been
                        // disposed.
                        storageSession.Close();
                    }
                }

                // Note disposing has been done.
                disposed = true;
            }
        }

        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method 
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide destructors in types derived from this class.
        ~VssEngineBase()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }
        #endregion
    }
}
