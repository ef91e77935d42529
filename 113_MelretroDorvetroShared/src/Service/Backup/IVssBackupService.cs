/*
 * Declares the WCF contract for volume shadow copy backups on a server. It lists VSS components,
 * resolves backup sets from requests, reads farm configuration files from a stored set and decides
 * whether a differential backup must be escalated. The known-type list lets the serializer carry
 * the writer and non-writer component and dependency subclasses wherever VssComponent or a
 * dependency is declared.
 */
using Melretro.IO;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace Melretro.Dorvetro.Shared.Service.Backup
{
    /// <summary>
    /// Backup operations WCF service API
    /// </summary>
    [ServiceContract]
    [ServiceKnownType(typeof(VssComponent))]
    [ServiceKnownType(typeof(VssWriterComponent))]
    [ServiceKnownType(typeof(VssAppServiceNonWriterComponent))]
    [ServiceKnownType(typeof(VssNonWriterComponent))]
    [ServiceKnownType(typeof(VssComponentDependency))]
    [ServiceKnownType(typeof(VssWriterComponentDependency))]
    [ServiceKnownType(typeof(VssNonWriterComponentDependency))]
    public interface IVssBackupService : IServiceBase
    {
        /// <summary>
        /// Gets a list of components and their hierarchies from this server.
        /// </summary>
        [OperationContract]
        IList<VssComponent> GetVssComponents();

        /// <summary>
        /// Gets one or more VssComponents that can be used during a backup or restore.
        /// </summary>
        [OperationContract]
        VssBackupSetList GetVssBackupSets(IList<VssBackupSetRequest> backupSetRequests);

        [OperationContract]
        void RegisterSharepointVssWriter(string managementServiceName);

        [OperationContract]
        List<string> GetFarmConfigFileList(StorageOptions storageOptions, string backupSetPath);

        /// <summary>
        /// Takes the same storage options and backup set path as GetFarmConfigFileList plus one
        /// file name, and returns that file's whole content as a single byte array.
        /// </summary>
        [OperationContract]
        byte[] GetFarmConfigFile(StorageOptions storageOptions, string backupSetPath, string configFilename);

        [OperationContract]
        BackupEscalationInfo IsDiffEscalationRequired(VssBackupSetRequest backupSetRequest, IList<VssComponent> vssComponents);

        /// <summary>
        /// Because components is passed by ref, WCF sends the list back in the reply. Afterwards
        /// the caller's variable refers to the list as the service left it, not the one that was
        /// sent.
        /// </summary>
        [OperationContract]
        bool DefineEscalationStatus(
            Guid farmId,
            Dictionary<string, FullBackupSet> escalationMapping,
            ref IList<VssComponent> components,
            Dictionary<Guid, StorageOptions> storageOptions);
    }
}
