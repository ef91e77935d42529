// The slice of ApplicationModel the other slices call: operation and
// backup set look-ups through the management service.
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.SearchConditions;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.IO;

namespace Melretro.Dorvetro.Application.ManagementModels
{
    public sealed partial class ApplicationModel : ThreadSafeModel, IDisposable
    {
        /// <summary>An object of a full or continuous backup set (no related full backup set).</summary>
        public PBSerializedObject GetPartialBackupSetObject(Guid backupSetGuid, String backupSetRoot, Guid objectGuid)
        {
            return GetPartialBackupSetObject(backupSetGuid, backupSetRoot, objectGuid, Guid.Empty);
        }

        /// <summary>The stored, compressed form of one object of a partial backup set; null when the set lacks it.</summary>
        public PBCompressedObject GetPartialBackupSetCompressedObject(Guid backupSetGuid, String backupSetRoot, Guid objectGuid)
        {
            Logger.Instance.Debug(string.Format("GetPartialBackupSetCompressedObject({0}, {1}, {2})", backupSetGuid, backupSetRoot, objectGuid));
            return GetManagementService().GetPartialBackupSetCompressedObject(backupSetGuid, objectGuid);
        }

        /// <summary>Whether the management service has finished a granular search submitted with SubmitSearchOperation.</summary>
        public bool IsGranularSearchFinished(Guid granularSearchId, Guid farmId)
        {
            return GetManagementService().IsSearchOperationCompleted(granularSearchId, farmId);
        }

        /// <summary>The result tree of a finished granular search.</summary>
        public Melretro.Dorvetro.Shared.ContentDB.SpContentTree GetGranularSearchResult(Guid granularSearchId, Guid farmId)
        {
            return GetManagementService().GetSearchResult(granularSearchId, farmId);
        }

        public OperationConfig GetOperationConfig(Guid operationGuid)
        {
            Logger.Instance.Debug(string.Format("GetOperationConfig({0})", operationGuid));
            return GetManagementService().GetOperation(operationGuid);
        }

        /// <summary>The operation that wrote a backup set: a backup set carries the guid of its operation.</summary>
        public OperationConfig GetOperationConfigFromBackupSetGuid(Guid backupSetGuid)
        {
            return GetOperationConfig(backupSetGuid);
        }

        /// <summary>Loads one VSS backup set's metadata into <see cref="VssBackupSetList"/>.</summary>
        public void GetVssBackupSet(Guid backupSetGuid, StorageOptions storageOptions, string backupSetRoot, string backupSetDirectoryName, Guid farmId)
        {
            var requests = new List<VssBackupSetRequest> { new VssBackupSetRequest(backupSetGuid, storageOptions, backupSetRoot, backupSetDirectoryName) };
            VssBackupSetList loaded = GetManagementService().GetVssBackupSets(requests, farmId);
            if (loaded == null)
                return;
            if (vssBackupSetList == null)
                vssBackupSetList = new VssBackupSetList();
            vssBackupSetList.RemoveAll(set => set.BackupSetGuid == backupSetGuid);
            vssBackupSetList.AddRange(loaded);
        }

        /// <summary>Limits a search to the selected web application, when one is selected.</summary>
        private void AddWebAppCondition(Guid webAppId, ICollection<SearchCondition> conditions)
        {
            if (webAppId == Guid.Empty)
                return;
            var webApps = GetWebApplicationsForLoadBalancing(activeFarmConnection.ActiveFarm);
            if (webApps != null && webApps.ContainsKey(webAppId))
                conditions.Add(new WebApplicationNameCondition(webApps[webAppId].Name));
        }
    }
}
