using System;
using System.IO;
using System.Linq;
using Alphaleonis.Win32.Vss;
using Melretro.Dorvetro.Service.Backup.VSS.Helpers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.VSS;
using VssBackupType = Melretro.Dorvetro.Shared.VssBackupType;

namespace Melretro.Dorvetro.Service.Backup.VSS.Backup
{
    /// <summary>
    /// Backs up the selected writer components through VSS: gathers the writers' metadata, checks that every
    /// selected component is still reported, prepares and takes the snapshot set, checks the writers' state,
    /// and records the components and the backup components document (which a restore starts from) in the set.
    /// </summary>
    internal sealed class VssBackupEngine : VssEngineBase
    {
        internal VssBackupEngine(VssBackupOperation operation) : base(operation)
        {
        }

        private const string BackupComponentsDocumentFilename = "BackupComponents.xml";
        private string backupComponentsDocument;

        internal VssBackupType CurrentBackupType { get; set; }

        internal void Backup()
        {
            using (IVssBackupComponents vssBackup = VssImplementation.Instance.CreateVssBackupComponents())
            {
                vssBackup.InitializeForBackup(null);
                vssBackup.SetBackupState(true, false, CurrentBackupType == VssBackupType.Differential
                    ? Alphaleonis.Win32.Vss.VssBackupType.Differential : Alphaleonis.Win32.Vss.VssBackupType.Full, false);
                VssUtility.GatherWriterMetadata(vssBackup, VssComponentHelper.GetEnabledWriters(OperationConfig.Components, OperationConfig.RemoteDependencies));
                try
                {
                    foreach (VssWriterComponent component in OperationConfig.Components.OfType<VssWriterComponent>().Where(c => c.Selected))
                    {
                        if (!VssComponentHelper.DoesWMComponentExist(vssBackup, component.WriterId, component.Name, component.LogicalPath))
                            throw new PBException(string.Format("Component {0} is no longer reported by its VSS writer {1}.", component.Name, component.WriterId));
                    }
                    VssUtility.PrepareForBackup(vssBackup);
                    VssUtility.DoSnapshotSet(vssBackup);
                    VssUtility.GatherWriterStatus(vssBackup);
                    backupComponentsDocument = vssBackup.SaveAsXml();
                }
                finally
                {
                    vssBackup.FreeWriterMetadata();
                }
            }
        }

        /// <summary>Writes VssBackupMetadata_Full.pb (or _Diff.pb) into the backup set's directory.</summary>
        internal void WriteVssBackupSetMetadata()
        {
            var config = OperationConfig;
            var metadata = new VssBackupSetMetadata(Constants.ServiceCurrentVersion, config.OperationBackupSetGuid, config.RequestGuid,
                config.OperationGuid, config.BackupSetName, config.BackupSetDescription, config.CompressionLevel, config.EncryptionType,
                CurrentBackupType, config.BytesPerSector, BackupServer.Instance.ServiceConfig.FileCopierBufferSize,
                config.IsDependentOperation, config.IsAdhoc, config.Username, config.RequestSource);
            foreach (VssComponent component in config.Components.Where(c => c.Selected))
                metadata.VssComponents.Add(component);
            metadata.OperationStartDate = Operation.OperationStartTime;
            metadata.OperationEndDate = DateTime.UtcNow;
            metadata.OperationStatusCode = OperationStatusCode.Success;

            metadata.BackupComponentsDocumentFilename = BackupComponentsDocumentFilename;

            StorageSession.CreateDirectory(config.BackupSetDirectory);
            System.IO.File.WriteAllText(Path.Combine(config.BackupSetDirectory, BackupComponentsDocumentFilename), backupComponentsDocument);
            string fileName = string.Format("VssBackupMetadata{0}.pb", CurrentBackupType == VssBackupType.Differential ? "_Diff" : "_Full");
            using (Stream stream = System.IO.File.Create(Path.Combine(config.BackupSetDirectory, fileName)))
                BinaryFormatter.Serialize(stream, metadata);
        }
    }
}
