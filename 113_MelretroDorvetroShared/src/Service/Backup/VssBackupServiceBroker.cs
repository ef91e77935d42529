using System;
using System.Collections.Generic;
using Melretro.IO;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Shared.Service.Backup
{
    public class VssBackupServiceBroker : IVssBackupService
    {
        private readonly Uri[] _uris;
        IVssBackupService _service;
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
            try
            {
                _service = Broker.GetServiceInstance<IVssBackupService>(_uris);
                return _service.GetVssComponents();
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public VssBackupSetList GetVssBackupSets(IList<VssBackupSetRequest> backupSetRequests)
        {
            try
            {
                _service = Broker.GetServiceInstance<IVssBackupService>(_uris);
                return _service.GetVssBackupSets(backupSetRequests);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public void RegisterSharepointVssWriter(string managementServiceName)
        {
            try
            {
                _service = Broker.GetServiceInstance<IVssBackupService>(_uris);
                _service.RegisterSharepointVssWriter(managementServiceName);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public List<string> GetFarmConfigFileList(StorageOptions storageOptions, string backupSetPath)
        {
            try
            {
                _service = Broker.GetServiceInstance<IVssBackupService>(_uris);
                return _service.GetFarmConfigFileList(storageOptions, backupSetPath);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public byte[] GetFarmConfigFile(StorageOptions storageOptions, string backupSetPath, string configFilename)
        {
            try
            {
                _service = Broker.GetServiceInstance<IVssBackupService>(_uris);
                return _service.GetFarmConfigFile(storageOptions, backupSetPath, configFilename);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public BackupEscalationInfo IsDiffEscalationRequired(VssBackupSetRequest backupSetRequest,
            IList<VssComponent> vssComponents)
        {
            try
            {
                _service = Broker.GetServiceInstance<IVssBackupService>(_uris);
                return _service.IsDiffEscalationRequired(backupSetRequest, vssComponents);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public bool DefineEscalationStatus(Guid farmId, Dictionary<string, FullBackupSet> escalationMapping,
            ref IList<VssComponent> components, Dictionary<Guid, StorageOptions> storageOptions)
        {
            try
            {
                _service = Broker.GetServiceInstance<IVssBackupService>(_uris);
                return _service.DefineEscalationStatus(farmId, escalationMapping, ref components, storageOptions);
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }

        public Version GetVersion()
        {
            try
            {
                _service = Broker.GetServiceInstance<IVssBackupService>(_uris);
                return _service.GetVersion();
            }
            finally
            {
                Broker.CleanUpRemoteChannel(_service);
            }
        }
    }
}
