/*
 * Forwards every IVssBackupService call to a remote implementation that Broker finds from the URIs
 * given to GetProxy. Each method declares a local service variable set to null, fills it from
 * Broker.GetServiceInstance and makes the single matching call. It then passes the variable to
 * Broker.CleanUpRemoteChannel in a finally block, so cleanup runs on success and on failure.
 * Because the instance is local to each call, concurrent calls never share a fetched instance
 * through this class. If fetching the instance throws, the finally block passes null to cleanup.
 */
using System;
using System.Collections.Generic;
using Melretro.IO;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Shared.Service.Backup
{
    public class VssBackupServiceBroker : IVssBackupService
    {
        /// <summary>
        /// These are the endpoints used on every call, kept by reference as passed.
        /// </summary>
        private readonly Uri[] _uris;
        /// <summary>
        /// The private constructor makes these factories the only entry point. Nothing remote is
        /// contacted until a method runs.
        /// </summary>
        public static IVssBackupService GetProxy(Uri[] uris)
        {
            return new VssBackupServiceBroker(uris);
        }

        public static IVssBackupService GetProxy(Uri uri)
        {
            return GetProxy(new[] { uri });
        }
        private VssBackupServiceBroker(Uri[] uris)
        {
            _uris = uris;
        }

        public IList<VssComponent> GetVssComponents()
        {
            // C# requires the local to be definitely assigned before the finally block reads it.
            // Starting at null also gives cleanup a defined value when GetServiceInstance throws
            // before the assignment.
            IVssBackupService service = null;
            try
            {
                service = Broker.GetServiceInstance<IVssBackupService>(_uris);
                return service.GetVssComponents();
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }

        public VssBackupSetList GetVssBackupSets(IList<VssBackupSetRequest> backupSetRequests)
        {
            IVssBackupService service = null;
            try
            {
                service = Broker.GetServiceInstance<IVssBackupService>(_uris);
                return service.GetVssBackupSets(backupSetRequests);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }

        public void RegisterSharepointVssWriter(string managementServiceName)
        {
            IVssBackupService service = null;
            try
            {
                service = Broker.GetServiceInstance<IVssBackupService>(_uris);
                service.RegisterSharepointVssWriter(managementServiceName);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }

        public List<string> GetFarmConfigFileList(StorageOptions storageOptions, string backupSetPath)
        {
            IVssBackupService service = null;
            try
            {
                service = Broker.GetServiceInstance<IVssBackupService>(_uris);
                return service.GetFarmConfigFileList(storageOptions, backupSetPath);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }

        public byte[] GetFarmConfigFile(StorageOptions storageOptions, string backupSetPath, string configFilename)
        {
            IVssBackupService service = null;
            try
            {
                service = Broker.GetServiceInstance<IVssBackupService>(_uris);
                return service.GetFarmConfigFile(storageOptions, backupSetPath, configFilename);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }

        public BackupEscalationInfo IsDiffEscalationRequired(VssBackupSetRequest backupSetRequest,
            IList<VssComponent> vssComponents)
        {
            IVssBackupService service = null;
            try
            {
                service = Broker.GetServiceInstance<IVssBackupService>(_uris);
                return service.IsDiffEscalationRequired(backupSetRequest, vssComponents);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// components is passed by ref to the remote call, so the caller's variable afterwards
        /// holds whatever the service assigned to it. The dictionaries are passed as references and
        /// are not copied here.
        /// </summary>
        public bool DefineEscalationStatus(Guid farmId, Dictionary<string, FullBackupSet> escalationMapping,
            ref IList<VssComponent> components, Dictionary<Guid, StorageOptions> storageOptions)
        {
            IVssBackupService service = null;
            try
            {
                service = Broker.GetServiceInstance<IVssBackupService>(_uris);
                return service.DefineEscalationStatus(farmId, escalationMapping, ref components, storageOptions);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }

        public Version GetVersion()
        {
            IVssBackupService service = null;
            try
            {
                service = Broker.GetServiceInstance<IVssBackupService>(_uris);
                return service.GetVersion();
            }
            finally
            {
                Broker.CleanUpRemoteChannel(service);
            }
        }
    }
}
