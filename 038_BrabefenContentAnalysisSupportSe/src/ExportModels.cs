/*
 * Exports all analysis model data as the next model version. ExecuteJob takes the current version
 * from ExportModelService and adds one. It creates ContentAnalysisModels\<version> in the tenant
 * of the admin user and writes the exported XML there as Manifest.xml. It then asks
 * CloudCoreHelper to build a password-protected zip from that folder, and records the new version
 * with the zip path. Each step depends on the one before it, because the folder must exist before
 * the manifest is written and the manifest must be written before the archive is built from the
 * folder.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.SupportService.Jobs
{
    /// <summary>
    /// Class to handle exports models.
    /// </summary>
    public class ExportModels : JobBase
    {
        /// <summary>
        /// Fixed when the job object is created, so each job instance writes one archive with a
        /// random name.
        /// </summary>
        private readonly string _archiveFileName = $"{Guid.NewGuid()}.zip";

        #region PublicMethods

        /// <summary>
        /// The main job mehod where logic to perform the job is implemented.
        /// </summary>
        public override void ExecuteJob()
        {
            var exportModelService = new ExportModelService();
            var modelVersionNumber = exportModelService.GetModelVersion();
            // If the stored version is 4, this export becomes version 5 and writes under
            // ContentAnalysisModels\5.
            modelVersionNumber = modelVersionNumber + 1;
            Logger.Instance.Info($"Export started for Model Version Number {modelVersionNumber}");

            // Every storage path in this job is resolved against the tenant named in the
            // TenantOfAdminUser setting.
            var defaultTenant = SettingHelper.GetSettingValue("TenantOfAdminUser");

            this.EnsureStorageFolder(modelVersionNumber, defaultTenant);

            Logger.Instance.Info($"Export All Data started for Model Version Number {modelVersionNumber}");
            var rootElement = exportModelService.ExportAllData(modelVersionNumber);
            Logger.Instance.Info($"Export All Data ended for Model Version Number {modelVersionNumber}");
            this.SaveManifestFile(rootElement, modelVersionNumber, defaultTenant);
            Logger.Instance.Info($"Manifest file is created for Model Version Number {modelVersionNumber}");
            var archiveFilePath = this.CreateArchiveFile(defaultTenant, modelVersionNumber);
            Logger.Instance.Info($"Archive file is created for Model Version Number {modelVersionNumber}");
            // Runs only after the archive is built, so the stored version is moved forward only
            // when every earlier step has finished without throwing.
            exportModelService.UpdateModelVersionInformation(modelVersionNumber, archiveFilePath);
            Logger.Instance.Info($"Model Version Information is updated for Model Version Number {modelVersionNumber}");
            Logger.Instance.Info($"Export ended for Model Version Number {modelVersionNumber}");
        }


        private void EnsureStorageFolder(int modelVersionNumber, string defaultTenant)
        {
            var modelArchivePath = $"ContentAnalysisModels\\{modelVersionNumber}";
            var cloudHelper = new CloudCoreHelper();

            cloudHelper.EnsureStorageFolder(modelArchivePath, defaultTenant, true);
        }

        private void SaveManifestFile(XElement rootElement, int modelVersionNumber, string defaultTenant)
        {
            var cloudHelper = new CloudCoreHelper();
            // Writes into the folder made by EnsureStorageFolder, which is also the folder the
            // archive is built from.
            var manifestFilePath = $"ContentAnalysisModels\\{modelVersionNumber}\\Manifest.xml";

            using (var streamWriter = cloudHelper.GetStorageStreamWriter(manifestFilePath, defaultTenant))
            {
                rootElement.Save(streamWriter);                
            }
            
        }

        private string CreateArchiveFile(string defaultTenant, int modelVersionNumber)
        {
            // For version 5 the path is ContentAnalysisModels\5\<guid>.zip, and GetDirectoryName
            // of it gives the source folder ContentAnalysisModels\5.
            var archiveFilePath = $"ContentAnalysisModels\\{modelVersionNumber}\\{this._archiveFileName}";
            var encryptionKey = SettingHelper.GetSettingValue("SecretKeyForEncryption");
            var coreHelper = new CloudCoreHelper();
            // The password is the configured setting value, an underscore and the version number,
            // so each version's archive gets a different password.
            var password = encryptionKey + "_" + modelVersionNumber;
            coreHelper.CreateArchiveFile(archiveFilePath, Path.GetDirectoryName(archiveFilePath), defaultTenant, password);
            
            return archiveFilePath;
        }

        #endregion PublicMethods

    }
}
