/*
 * Brings the locally stored content-analysis model up to the version offered by a remote model
 * service. ExecuteJob gets a token and asks the service for its version number. It stops if the
 * stored version is already at least that high. Otherwise it downloads the archive into a
 * per-version folder for the admin tenant, extracts it with a version-specific key, loads
 * Manifest.xml from that folder and hands it to the import service. The new version number and
 * archive path are recorded last, and every HTTP call blocks on its result instead of awaiting it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.Linq;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.SupportService.Jobs
{
    public class ImportModels : JobBase
    {
        #region Public Method
        /// <summary>
        /// Update the Model using the local or cloud installer
        /// </summary>     
        public override void ExecuteJob()
        {
            Logger.Instance.Info("Model Import - Started");

            string tenant = SettingHelper.GetSettingValue("TenantOfAdminUser");

            ImportModelService importModelService = new ImportModelService();

            string modelURL = SettingHelper.GetSettingValue("ModelServiceURL");

            // The same token authorizes both the version request and the archive download further
            // down.
            string accessToken = GetAccessToken();

            // A failed version request returns 0, so the check below then ends the job whenever
            // the stored version is 0 or more.
            int deliveredModelVersion = GetServerVersion(modelURL, accessToken);

            if (importModelService.GetModelVersion() >= deliveredModelVersion)
            {
                Logger.Instance.Info("Model Import - Latest version is already imported.");
                return;
            }

            // For version 5 this gives ContentAnalysisModels\5; the archive is written under this
            // folder and Manifest.xml is later read from the same folder.
            string modelLocalPath = string.Format("{0}\\{1}", "ContentAnalysisModels", deliveredModelVersion);
            string archiveFilePath = DownloadNewModelVersion(tenant, modelLocalPath, accessToken, modelURL);

            Logger.Instance.Info("Model Import - Model is downloaded successfully.");

            ExtractArchiveFile(tenant, deliveredModelVersion, archiveFilePath);

            Logger.Instance.Info("Model Import - Archive file is extracted successfully.");

            XElement manifestElement = ReadManifestFile(modelLocalPath,tenant);

            if (manifestElement == null)
            {
                var ex = new FileLoadException("Model Import - Not able to read Manifest file.");
                Logger.Instance.Error(ex);
                throw ex;
            }

            importModelService.ImportAllData(manifestElement, tenant, Server, ServerActivity);

            // Recording the version comes after ImportAllData, so an exception during import
            // leaves the stored version information as it was.
            ExportModelService exportService = new ExportModelService();
            exportService.UpdateModelVersionInformation(deliveredModelVersion, archiveFilePath);

            Logger.Instance.Info(string.Format("Model Import ended for Model Version Number {0}", deliveredModelVersion));

        }


        /// <summary>
        /// To get Server Version
        /// </summary>
        /// <param name="url"></param>
        /// <param name="accessToken"></param>
        /// <returns></returns>
        public int GetServerVersion(string url, string accessToken)
        {
            var version = 0;
            var service = new CloudCoreHelper();
            var path = "/GetVersionNumber";
            HttpResponseMessage response = service.GetAsyncCall(url.TrimEnd('/') + path, accessToken);

            if (response.IsSuccessStatusCode)
            {
                // The body is read as plain text and converted to an int, so a body of 12 gives
                // version 12.
                version = response.Content.ReadAsStringAsync().Result.ConvertToInt32();
            }

            return version;
        }

        #endregion

        #region Private Method
        /// <summary>
        /// To extract model archive file
        /// </summary>
        /// <param name="defaultTenant"> The tenant from which archive file will be fetched.</param>
        /// <param name="modelVersionNumber"></param>
        /// <param name="archiveFilePath"></param>
        private void ExtractArchiveFile(string defaultTenant, int modelVersionNumber, string archiveFilePath)
        {
            string secretKey = SettingHelper.GetSettingValue("SecretKeyForEncryption");
            var cloudCoreHelper = new CloudCoreHelper();
            // Each version has its own extraction key, made of the configured secret, an
            // underscore and the version, so version 7 uses the secret followed by _7.
            string archiveModelSecretKey = secretKey + "_" + modelVersionNumber;
            cloudCoreHelper.ExtractArchiveFile(archiveFilePath, defaultTenant, archiveModelSecretKey);
        }

        /// <summary>
        /// To read Manifest information
        /// </summary>        
        /// <param name="storageLocation"></param>
        /// <param name="defaultTenant">The tenant from which manifest file will be fetched.</param>
        /// <returns></returns>
        private XElement ReadManifestFile(string storageLocation, string defaultTenant)
        {
            string manifestPath = Path.Combine(storageLocation, "Manifest.xml");
            using (var stream = new CloudCoreHelper().GetMemoryStreamFromStorageLocation(defaultTenant, manifestPath))
            {
                // The stream is disposed when the using block ends, after XElement.Load has read
                // the whole document into memory.
                return XElement.Load(stream);
            }

        }

        /// <summary>
        /// To Download new model version
        /// </summary>
        private string DownloadNewModelVersion(string tenant, string storageLocation, string accessToken, string modelServiceURL)
        {
            var service = new CloudCoreHelper();
            string archiveFilePath = string.Empty;
            var path = "/GetFileLocation";
            HttpResponseMessage response = service.GetAsyncCall(modelServiceURL.TrimEnd('/') + path, accessToken);

            if (response.IsSuccessStatusCode)
            {
                // The file name comes from the Content-Disposition header and is cut to its last
                // path segment before being joined to the version folder.
                archiveFilePath = Path.Combine(storageLocation, GetArchiveFileName(response.Content.Headers.ContentDisposition.FileName));
                byte[] modelData = response.Content.ReadAsByteArrayAsync().Result;
                service.WriteFileOnStorageLocation(modelData, archiveFilePath, tenant);
            }
            else
            {
                // Any non-success status ends the job here, logged and thrown with its numeric
                // status code, before anything is written to storage.
                var ex = new HttpRequestException(string.Format("Model Import - Not able to download model. Status code: {0}", (int)response.StatusCode));
                Logger.Instance.Error(ex);
                throw ex;
            }

            return archiveFilePath;
        }

        /// <summary>
        /// To get the plain file name of the downloaded archive
        /// </summary>
        private static string GetArchiveFileName(string fileName)
        {
            // GetFileName drops any directory part, so ../../model.zip becomes model.zip, and a
            // null name stays null and is rejected below like an empty one.
            string name = Path.GetFileName(fileName);
            if (string.IsNullOrEmpty(name) || name == "." || name == "..")
            {
                throw new InvalidDataException("Model Import - Invalid archive file name.");
            }

            return name;
        }

        /// <summary>
        ///To Get Access Token from the API
        /// </summary>
        /// <returns>AccessToken</returns>
        private string GetAccessToken()
        {         
            string clientId = SettingHelper.GetSettingValue("ClientId");
            string userName = SettingHelper.GetSettingValue("UserName");
            string password = SettingHelper.GetSettingValue("Password");
            // The token URL is the configured value cut just before its last /Token, matched
            // case-insensitively, so a value ending in /auth/token keeps only the part up to
            // /auth; a value without /Token makes LastIndexOf return -1 and Substring throw.
            string tokenURL =
                SettingHelper.GetSettingValue("BrabefenTokenUri")
                    .Substring(0, SettingHelper.GetSettingValue("BrabefenTokenUri").LastIndexOf("/Token", StringComparison.OrdinalIgnoreCase));
            return new CloudCoreHelper().GetToken(clientId, userName, password, tokenURL);
        }

        #endregion        
    }
}
