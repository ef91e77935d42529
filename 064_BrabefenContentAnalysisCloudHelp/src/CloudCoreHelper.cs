/*
 * Wraps core SDK calls for the content analysis components: reply queues, user-context parsing,
 * file storage, zip archives, HTTP checks, email notifications, usage metrics, job journal
 * entries, license checks and access tokens. The class keeps no instance state. Each method gets
 * its factory from the CoreFactory singleton and, for storage, a file storage provider for the
 * given tenant. Async SDK calls are blocked on with GetAwaiter().GetResult(), so most methods are
 * synchronous. Storage writes flow through EnsureStorageFile, GetStorageStream and OpenWrite.
 * Archive creation lists files with GetAllFiles, and extraction reads the archive through
 * GetMemoryStreamFromStorageLocation.
 */
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.Cloud.Streams;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Notification;
using Brabefen.Cloud.Metrics;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Licensing.Client;
using Brabefen.Cloud.Client.JobService.Models;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.CloudHelper;

namespace Brabefen.ContentAnalysis.CloudHelper
{
    /// <summary>
    /// Class which holds Core SDK specific functionality
    /// </summary>
    public class CloudCoreHelper
    {
        /// <summary>
        /// The profile property
        /// </summary>
        private const string PROFILE_PROPERTY = "Profile";
        /// <summary>
        /// The profile property value
        /// </summary>
        private const string PROFILE_PROPERTY_VALUE = "1";
       
        /// <summary>
        /// Returns the Coreservice factory instance based on the target mode
        /// </summary>
        /// <returns></returns>
        public ICoreServiceFactory GetCoreServiceFactory()
        {
            // The singleton is asked again on every call and nothing is cached here, so each
            // helper works with whatever factory it returns at that moment.
            return CoreFactory.Instance.GetCoreFactory();
        }
        /// <summary>
        /// Returns the Coreservice factory instance based on the target mode for given user context
        /// </summary>
        /// <param name="userContext">serialized user context</param>
        /// <returns></returns>
        public ICoreServiceFactory GetCoreServiceFactory(UserContext userContext)
        {
            // This overload builds the factory for the given user context; WriteJournalEntry
            // relies on it.
            return CoreFactory.Instance.GetCoreFactory(userContext);
        }

        /// <summary>
        /// Submits the job for reply queue.
        /// </summary>
        /// <param name="correlationId">The correlation identifier.</param>
        /// <param name="replyQueue">The reply queue.</param>
        /// <param name="jobStatusCode">The job status code.</param>
        /// <param name="jobResultMessage">The job result message.</param>
        /// <param name="serializedUserContext">The serialized user context.</param>
        /// <param name="resultServiceUrl">The result service URL.</param>
        /// <returns>System.Boolean.</returns>
        public bool SubmitJobForReplyQueue(string correlationId, string replyQueue, int jobStatusCode,
            string jobResultMessage, string serializedUserContext, string resultServiceUrl)
        {
            var factoryService = GetCoreServiceFactory();
            ServiceResponseMessage responseMessage = new ServiceResponseMessage();
            responseMessage.CorrelationId = correlationId;
            // The user context arrives as JSON and is deserialized into the message;
            // ExtendedProperties is always a new empty dictionary.
            responseMessage.UserContext = JsonConvert.DeserializeObject<UserContext>(serializedUserContext);
            responseMessage.ExtendedProperties = new Dictionary<string, string>();
            responseMessage.ResultCode = jobStatusCode;
            responseMessage.ResultMsg = jobResultMessage;
            responseMessage.ResultUrl = resultServiceUrl;
            // The queue provider is requested under the name "core". The reply queue is created on
            // first use when GetQueue returns null, so callers need not set it up beforehand.
            var queueProvider = factoryService.GetQueueProvider("core");
            var queue = queueProvider.GetQueue<ServiceResponseMessage>(replyQueue);
            if (queue == null)
            {
                queue = queueProvider.CreateQueue<ServiceResponseMessage>(replyQueue);
            }

            queue.Put(responseMessage);
            // True is returned whenever Put completes without throwing; failures surface as
            // exceptions, never as false.
            return true;
        }

        /// <summary>
        /// Checks the extended properties.
        /// </summary>
        /// <param name="extendedProperties">The extended properties.</param>
        /// <returns>Dictionary&lt;System.String, System.String&gt;.</returns>
        public Dictionary<string, string> CheckExtendedProperties(Dictionary<string, string> extendedProperties)
        {
            // Normalizes the Profile entry in place and returns the same dictionary. A missing,
            // null, empty or "0" value becomes "1", and any other value is kept: {Profile: "0"}
            // becomes {Profile: "1"}, while {Profile: "3"} is left alone.
            if (extendedProperties.ContainsKey(PROFILE_PROPERTY))
            {
                string profileProperty = extendedProperties[PROFILE_PROPERTY];
                if (string.IsNullOrEmpty(profileProperty) || profileProperty == "0")
                {
                    extendedProperties[PROFILE_PROPERTY] = PROFILE_PROPERTY_VALUE;
                }
            }
            else
            {
                extendedProperties.Add(PROFILE_PROPERTY, PROFILE_PROPERTY_VALUE);
            }

            return extendedProperties;
        }

        /// <summary>
        /// Gets the token.
        /// </summary>
        /// <param name="clientId">The client identifier.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <param name="endPoint">The end point.</param>
        /// <returns>System.String.</returns>
        public string GetToken(string clientId, string userName, string password, string endPoint)
        {
            CloudAuthenticate ctoken = new CloudAuthenticate();
            // GetAccessToken in this class calls this with the configured client id, login,
            // password and endpoint.
            return ctoken.GetToken(clientId, userName, password, endPoint);

        }

        /// <summary>
        /// Gets the service message.
        /// </summary>
        /// <param name="properties">The properties.</param>
        /// <returns>System.String.</returns>
        public string GetServiceMessage(Dictionary<string, string> properties)
        {
            // Only ExtendedProperties is set on the request message before it is serialized to
            // JSON.
            var reqServiceMessage = new ServiceRequestMessage() { ExtendedProperties = properties };
            return JsonConvert.SerializeObject(reqServiceMessage);
        }

        /// <summary>
        /// Determines whether the specified factory is operator.
        /// </summary>
        /// <param name="factory">The factory.</param>
        /// <returns><c>true</c> if the specified factory is operator; otherwise, <c>false</c>.</returns>
        public static bool IsOperator(ICoreServiceFactory factory)
        {
            // True when the factory's current user holds the Operators system role.
            return factory.GetUserContextProvider().IsUserInRole(SystemRoles.Operators);
        }

        /// <summary>
        /// Gets the username.
        /// </summary>
        /// <param name="userContext">The user context.</param>
        /// <returns>System.String.</returns>
        public static string GetUsername(string userContext)
        {
            // Returns an empty string when deserialization yields null instead of a context.
            UserContext userContextModel = JsonConvert.DeserializeObject<UserContext>(userContext);
            if (userContextModel != null)
            {
                return userContextModel.UserName;
            }
            return string.Empty;
        }

        /// <summary>
        /// Parses the context the same way as GetUsername but returns the current tenant, or an
        /// empty string when deserialization yields null.
        /// </summary>
        public static string GetUserTenant(string userContext)
        {
            UserContext userContextModel = JsonConvert.DeserializeObject<UserContext>(userContext);
            if (userContextModel != null)
            {
                return userContextModel.CurrentTenant;
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets the tenant information.
        /// </summary>
        /// <param name="userContext">The user context.</param>
        /// <param name="tenant">The tenant.</param>
        /// <param name="userName">Name of the user.</param>
        public static void GetTenantInfo(string userContext, ref string tenant, ref string userName)
        {
            // The ref arguments are overwritten only when the context deserializes; otherwise the
            // caller's values stay unchanged.
            UserContext userContextModel = JsonConvert.DeserializeObject<UserContext>(userContext);
            if (userContextModel != null)
            {
                tenant = userContextModel.CurrentTenant;
                userName = userContextModel.UserName;
            }
        }

        public static bool IsTenantAdmin(string userContext)
        {
            UserContext userContextModel = JsonConvert.DeserializeObject<UserContext>(userContext);
            // On-premises mode grants tenant-admin rights unconditionally, but the context has
            // already been deserialized, so invalid JSON throws even in that mode.
            if (SettingHelper.IsOnPremMode())
                return true;

            // In other modes the user needs a roles collection containing TenantAdmins; a null
            // context or null roles yields false.
            return (userContextModel != null && userContextModel.UserRoles != null && userContextModel.UserRoles.Contains(SystemRoles.TenantAdmins));
        }

        public static bool IsUserInRoles(string userContext, Guid role)
        {
            UserContext userContextModel = JsonConvert.DeserializeObject<UserContext>(userContext);
            // Works like IsTenantAdmin but for any role id: on-premises mode always yields true,
            // and otherwise the role must be in UserRoles.
            if (SettingHelper.IsOnPremMode())
                return true;

            return (userContextModel != null && userContextModel.UserRoles != null && userContextModel.UserRoles.Contains(role));
        }

        /// <summary>
        /// Gets the memory stream from storage location.
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <param name="storageFilePath">DW Report file path</param>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public MemoryStream GetMemoryStreamFromStorageLocation(string tenantId, string storageFilePath)
        {
            try
            {
                var task = GetCoreServiceFactory().GetFileStorageProvider(tenantId).GetFileAsync(storageFilePath, CancellationToken.None).GetAwaiter();
                // The storage stream is disposed when this block exits, so its content is first
                // copied into a memory stream that the caller then owns.
                using (Stream result = task.GetResult().OpenReadAsync(CancellationToken.None).GetAwaiter().GetResult())
                {
                    var memStream = new MemoryStream();
                    result.CopyTo(memStream);
                    // The copy is rewound so the caller reads from the start.
                    memStream.Position = 0;
                    return (memStream);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and turned into a null return, so callers must check for
                // null.
                Logger.Instance.Error(ex);
                return null;
            }
        }

        public Stream GetStreamFromStorageLocation(string tenantId, string storageFilePath)
        {
            var fileStorage = GetCoreServiceFactory().GetFileStorageProvider(tenantId);
            // Unlike GetMemoryStreamFromStorageLocation, errors propagate here. The returned
            // stream may be the storage stream itself, so the caller must dispose it.
            return GetSeekableStreamFromStorageLocation(storageFilePath, fileStorage);
        }

        public Stream GetSeekableStreamFromStorageLocation(string storageFilePath, IFileStorageProvider fileStorage)
        {
            // Opens the file for reading by blocking on both async storage calls, then hands the
            // stream to WrapToSeekableStream.
            var stream = fileStorage.GetFileAsync(storageFilePath, CancellationToken.None).GetAwaiter().GetResult().OpenReadAsync(CancellationToken.None).GetAwaiter().GetResult();
            return WrapToSeekableStream(stream);
        }

        public StreamWriter GetStorageStreamWriter(string filePath, string tenancyOfAdminUser)
        {
            // The writer wraps a stream from GetStorageStream with its default deleteIfExists of
            // true, so any existing file is replaced.
            return new StreamWriter(GetStorageStream(filePath, tenancyOfAdminUser));
        }

        public IStorageFile EnsureStorageFile(string filePath, string tenancyOfAdminUser, bool deleteIfExists = true)
        {
            var fileStorage = GetCoreServiceFactory().GetFileStorageProvider(tenancyOfAdminUser);                
            // There are three cases. If the file exists and deleteIfExists is true, it is deleted
            // and a fresh file is created. If it exists and the flag is false, the existing file
            // is returned. Otherwise a new file is created. When the first test fails, the else-if
            // queries existence a second time.
            if (fileStorage.FileExistsAsync(filePath, CancellationToken.None).GetAwaiter().GetResult() && deleteIfExists)
            {
                fileStorage.DeleteFileAsync(filePath, CancellationToken.None).GetAwaiter().GetResult();
                return fileStorage.CreateFileAsync(filePath, CancellationToken.None).GetAwaiter().GetResult();
            }
            else if (fileStorage.FileExistsAsync(filePath, CancellationToken.None).GetAwaiter().GetResult() && !deleteIfExists)
            {
                return fileStorage.GetFileAsync(filePath, CancellationToken.None).GetAwaiter().GetResult();
            }
            else
            {
                return fileStorage.CreateFileAsync(filePath, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        public void EnsureStorageFolder(string folderPath, string tenancyOfAdminUser, bool deleteIfExist = true)
        {
            var fileStorage = GetCoreServiceFactory().GetFileStorageProvider(tenancyOfAdminUser);
            // With deleteIfExist true, an existing folder is deleted and then recreated empty;
            // with false, it is kept. The second check runs after any delete, so the folder exists
            // in each case when the method returns.
            if (fileStorage.FolderExistsAsync(folderPath, CancellationToken.None).GetAwaiter().GetResult() && deleteIfExist)
            {
                fileStorage.DeleteFolderAsync(folderPath, CancellationToken.None).GetAwaiter().GetResult();
            }
            if (!fileStorage.FolderExistsAsync(folderPath, CancellationToken.None).GetAwaiter().GetResult())
            {
                fileStorage.CreateFolderAsync(folderPath, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        public Stream GetStorageStream(string filePath, string tenancyOfAdminUser, bool deleteIfExists = true)
        {
            // The file is ensured first, replacing any existing one by default, then opened for
            // writing. The caller owns and must dispose the returned stream.
            var file = EnsureStorageFile(filePath, tenancyOfAdminUser, deleteIfExists);
            return file.OpenWrite();
        }

        /// <summary>
        /// Get all files from the folder from the file storage
        /// </summary>
        /// <param name="directoryPath">DW file path</param>
        /// <param name="tenancyOfAdminUser">tenant of the user</param>
        /// <returns></returns>
        public IEnumerable<IStorageFile> GetAllFiles(string directoryPath, string tenancyOfAdminUser)
        {
            var provider = GetCoreServiceFactory().GetFileStorageProvider(tenancyOfAdminUser);

            // The directory path is passed after the cancellation token, and the provider's
            // listing is returned as produced.
            var files = provider.ListFilesAsync(CancellationToken.None, directoryPath).GetAwaiter().GetResult();

            return files;
        }

        /// <summary>
        /// Writes the file on storage location.
        /// </summary>
        /// <param name="storageLocation">The storage location.</param>
        /// <param name="filebyte">DW file in the form of bytes</param>
        /// <param name="tenant">Tenant of the user</param>
        public void WriteFileOnStorageLocation(byte[] filebyte, string storageLocation, string tenant)
        {
            // The target file is always replaced because GetStorageStream is called with its
            // default; the writer is disposed before the stream.
            using (var outputFile = GetStorageStream(storageLocation, tenant))
            {
                using (BinaryWriter bw = new BinaryWriter(outputFile))
                {
                    bw.Write(filebyte);
                }
            }
        }

        /// <summary>
        /// Deletes the file from storage location.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="serializeUserContext">The user details.</param>
        public void DeleteFileFromStorageLocation(string filePath, string serializeUserContext)
        {
            var userContext = JsonConvert.DeserializeObject<UserContext>(serializeUserContext);
            var fileStorageProvider = GetCoreServiceFactory().GetFileStorageProvider(userContext.CurrentTenant);
            if (fileStorageProvider.FileExistsAsync(filePath, CancellationToken.None).GetAwaiter().GetResult())
            {
                fileStorageProvider.DeleteFileAsync(filePath, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Creates the archive file.
        /// </summary>
        /// <param name="archiveFilePath">The archive file path.</param>
        /// <param name="directoryPath">The method local path.</param>
        /// <param name="defaultTenant">The Tenant details</param>
        /// <param name="password">The password (optional).</param>
        public void CreateArchiveFile(string archiveFilePath, string directoryPath, string defaultTenant, string password = null)
        {
            Ionic.Zip.ZipFile zipFile = new Ionic.Zip.ZipFile();
            // Level9 selects DotNetZip's strongest compression.
            zipFile.CompressionLevel = Ionic.Zlib.CompressionLevel.Level9;
            using (zipFile)
            {
                // The password and AES-256 encryption are set before any entry is added, so they
                // apply to every entry. A null or empty password leaves the archive unencrypted.
                if (!string.IsNullOrEmpty(password))
                {
                    zipFile.Password = password;
                    zipFile.Encryption = Ionic.Zip.EncryptionAlgorithm.WinZipAes256;
                }
                // Each listed file becomes an entry named by GetName, and its read stream is
                // opened now. DotNetZip reads these streams when Save runs.
                var filesInDirectory = GetAllFiles(directoryPath, defaultTenant);
                foreach (var fileObject in filesInDirectory)
                {
                    zipFile.AddEntry(fileObject.GetName(), fileObject.OpenReadAsync(CancellationToken.None).GetAwaiter().GetResult());
                }
                // The archive is written through GetStorageStream, so an existing archive at that
                // path is replaced.
                using (var outputFile = GetStorageStream(archiveFilePath, defaultTenant))
                {
                    zipFile.Save(outputFile);
                };
            }
        }

        /// <summary>
        /// Extracts the archive file.
        /// </summary>
        /// <param name="archiveFilePath">The archive file path.</param>
        /// <param name="defaultTenant">The Tenant details</param>
        /// <param name="password">The password (optional).</param>
        public void ExtractArchiveFile(string archiveFilePath, string defaultTenant, string password = null)
        {
            // Entries are written next to the archive: the archive's own directory is the
            // extraction root.
            string pathOnlyString = Path.GetDirectoryName(archiveFilePath);
            using (Stream zipStream = GetMemoryStreamFromStorageLocation(defaultTenant, archiveFilePath))
            {
                // The archive is read from an in-memory copy of the stored file.
                using (var zip = Ionic.Zip.ZipFile.Read(zipStream))
                {
                    if (!string.IsNullOrEmpty(password))
                    {
                        // The password is set on the ZipFile so that it applies when entries are
                        // extracted below.
                        zip.Password = password;
                    }
                    foreach (var entry in zip)
                    {
                        var targetFilePath = Path.Combine(pathOnlyString, entry.FileName);
                        // Every entry path is checked against the extraction root before it is
                        // written. An entry such as ../x.txt resolves outside the root and stops
                        // extraction with InvalidDataException, while entries already written stay
                        // in storage.
                        if (!IsPathInsideFolder(pathOnlyString, targetFilePath))
                        {
                            throw new InvalidDataException($"Archive entry '{entry.FileName}' resolves to a location outside of the extraction folder.");
                        }

                        using (var fileContentStream = new MemoryStream())
                        {
                            entry.Extract(fileContentStream);

                            fileContentStream.Position = 0;
                            // The entry is buffered in memory and copied into a byte array of its
                            // length. An empty entry still yields an empty file, plus an
                            // informational log line.
                            var fileContent = new Byte[fileContentStream.Length];
                            var bytesRead = fileContentStream.Read(fileContent, 0, (int)fileContentStream.Length);
                            if (bytesRead == 0)
                            {
                                Logger.Instance.Info($"File '{entry.FileName}' has no content");
                            }

                            // EnsureStorageFile with its default replaces an existing file of the
                            // same name.
                            using (var outputFile = EnsureStorageFile(targetFilePath, defaultTenant).OpenWrite())
                            {
                                BinaryWriter bw = new BinaryWriter(outputFile);
                                bw.Write(fileContent);
                                bw.Flush();
                                bw.Close();
                            }
                        }
                    }
                }
            }
        }

        private static bool IsPathInsideFolder(string folderPath, string filePath)
        {
            // Both paths are made absolute against the process's current directory, with an empty
            // value treated as ".".
            var baseFullPath = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath);
            // The trailing separator stops sibling folders from matching: base C:\out becomes
            // C:\out\, so C:\out2\a fails the prefix test while C:\out\a passes.
            if (!baseFullPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                baseFullPath += Path.DirectorySeparatorChar;
            }
            var fileFullPath = Path.GetFullPath(string.IsNullOrEmpty(filePath) ? "." : filePath);
            // The prefix comparison ignores case.
            return fileFullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Synchronous HTTP Call.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="accessToken">The access token.</param>
        /// <returns>HttpResponseMessage.</returns>
        public HttpResponseMessage GetAsyncCall(string url, string accessToken)
        {
            // The call blocks until GetAsync completes. Handler and client are disposed on return,
            // while the response goes to the caller, who must dispose it.
            using (var requestHandler = new WebRequestHandler())
            {
                using (var httpClient = new HttpClient(requestHandler))
                {
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    // The access token is sent as a Bearer authorization header.
                    var task = httpClient.GetAsync(url);
                    task.Wait();
                    return task.Result;
                }
            }
        }

        /// <summary>
        /// End to end flow check
        /// </summary>
        /// <param name="webApiUrl">DW web api url</param>
        /// <param name="accessToken">The access token.</param>
        /// <param name="fileId">The file identifier.</param>
        /// <returns>HttpResponseMessage.</returns>
        public static HttpResponseMessage EndToEndFlowCheck(string webApiUrl, string accessToken, string fileId)
        {
            // A small fixed ASCII payload is sent as test.txt with the given file id, and the web
            // API's raw response is returned.
            var message = "This is test";
            SendFile sendFile = PrepareSingleFileObject(System.Text.Encoding.ASCII.GetBytes(message), fileId);
            return sendFile.SendSingleFile(webApiUrl, accessToken, null);
        }

        public async Task SendMailNotification(string toAddress, string emailTemplate,
            Dictionary<string, object> emailPlaceholders)
        {
            // The notification targets the admin center app, in English, at tenant scope, over the
            // email channel; emailPlaceholders fill the template named by emailTemplate.
            var notificationEvent = new NotificationEvent
            {
                AppId = WellKnownSettingNames.AdminCenterAppId,
                EventType = emailTemplate,
                Language = "en",
                Recipient = toAddress,
                Scope = NotificationScope.Tenant,
                EventData = emailPlaceholders,
                Channel = NotificationChannelNames.Email
            };
            var factoryService = GetCoreServiceFactory();
            // The notification client is resolved from the factory on every call.
            var notificationClient = factoryService.Resolve<INotificationClient>();
            await notificationClient.SendNotificationAsync(notificationEvent, CancellationToken.None).ConfigureAwait(false);
        }

        public async Task SendMetricReport(Dictionary<string, int> tenantFileCount)
        {
            // A null or empty map sends nothing and skips authentication entirely.
            if (tenantFileCount != null && tenantFileCount.Any())
            {
                var factoryService = GetCoreServiceFactory();
                var configMgr = factoryService.GetConfigurationManager();

                // The system credentials come from the factory's configuration manager, not from
                // app settings as in GetAccessToken.
                var authEndPoint = await configMgr.GetSettingAsync("AuthRoot").ConfigureAwait(false);
                var clientId = await configMgr.GetSettingAsync("SystemClientId").ConfigureAwait(false);
                var userName = await configMgr.GetSettingAsync("SystemLogin").ConfigureAwait(false);
                var password = await configMgr.GetSettingAsync("SystemSecret").ConfigureAwait(false);

                var authOptions = new AuthenticationClientOptions(new Uri(authEndPoint), clientId);
                var authClient = new AuthenticationServiceClient(authOptions);

                // The authentication client is signed in before GetMetricServiceClient passes it
                // to the metric client.
                await authClient.AuthenticateAsync(userName, password).ConfigureAwait(false);

                var catalog = factoryService.GetServiceCatalogProvider();
                var tenantProvider = factoryService.GetTenantProvider();
                var metricClient = GetMetricServiceClient(catalog, authClient, tenantProvider);

                // filter brabefen and core tenants
                foreach (var tfileCount in tenantFileCount)
                {
                    // Two reserved tenant keys are skipped, compared case-insensitively. Every
                    // other tenant gets one FileAnalyzed metric with its count, sent one after
                    // another, so {"Core": 5, "t1": 3} sends only t1 with 3.
                    if (!tfileCount.Key.Equals("brabefen", StringComparison.OrdinalIgnoreCase) &&
                        !tfileCount.Key.Equals("core", StringComparison.OrdinalIgnoreCase))
                        await metricClient
                            .SendMetricAsync(WellKnownAuditId.FileAnalyzed, tfileCount.Value, CancellationToken.None, tfileCount.Key).ConfigureAwait(false);
                }
            }
        }

        public static async Task<IJobServiceClient> GetJobServiceClient(ICoreServiceFactory factory)
        {
            var catalog = factory.GetServiceCatalogProvider();
            // The identity service URL and the user's client id configure authentication. The same
            // client id, parsed as a Guid, identifies the app to the job service.
            var sourceCatalog = catalog.GetService("JobsService");
            var userContextProvider = factory.GetUserContextProvider();

            var authClient = new AuthenticationServiceClient(new AuthenticationClientOptions(new Uri(catalog.GetService("IdentityService").Url), userContextProvider.ClientId)
            {
                UserContext = userContextProvider
            });

            var traceEventProvider = factory.GetTraceEventProvider("WorkflowComponent");

            // Requests go through a handler that attaches the current user context and
            // authentication and logs to the WorkflowComponent trace provider.
            return JobServiceFactory.CreateAppClient(new Uri(sourceCatalog.Url), new Guid(userContextProvider.ClientId), new Cloud.Core.Server.Utilities.UserContextAwareRequestHandler(new RequestHandler(), userContextProvider, (IAuthenticationServiceClient)authClient, traceEventProvider));
        }

        public void WriteJournalEntry(string serializeUserContext, Guid corejobId, string mileStone, string activityName, string message, string typeOfMessage)
        {
            // Outside cloud mode the call does nothing.
            if (SettingHelper.IsCloudMode())
            {
                var userContextModel = JsonConvert.DeserializeObject<UserContext>(serializeUserContext);
                var jobFactory = GetCoreServiceFactory(userContextModel);
                // typeOfMessage must match an EntryType member name exactly, because this
                // Enum.Parse overload is case-sensitive; otherwise ArgumentException is thrown.
                var messageType = (EntryType)Enum.Parse(typeof(EntryType), typeOfMessage);
                WriteEntry(jobFactory, corejobId, mileStone, activityName, message, messageType);
            }
        }

        public async Task<bool> IsLicenseDisabled(ICoreServiceFactory factory)
        {
            // The license service is consulted only when LicenseType is unset or Free and all
            // three stored values are non-empty; otherwise false is returned with no remote call.
            var licenseType = SettingHelper.GetSettingValue("LicenseType");
            var settingValues = new List<string> {
                    SettingHelper.GetSettingValue("LicenseDTO"),
                    SettingHelper.GetSettingValue("UserName"),
                    SettingHelper.GetSettingValue("Password")
                };

            if (string.IsNullOrEmpty(licenseType) || licenseType.Equals(Cloud.Core.Licensing.Interfaces.LicenseType.Free.ConvertToString()))
            {
                if (settingValues.All(item => !string.IsNullOrEmpty(item)))
                {
                    // The stored password is unprotected with the machine key before use. The
                    // LicenseDTO value only takes part in the all-present check.
                    var password = MachineKeyStringProtector.Unprotect(settingValues.ElementAt(2));
                    return await IsLicenseDisabled(factory, settingValues.ElementAt(1), password).ConfigureAwait(false);
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the Metric service client.
        /// </summary>
        /// <param name="catalog">Service Catalog</param>
        /// <param name="authClient">Authentication Client</param>
        /// <param name="tenantProvider">Tenant Provider</param>
        /// <returns></returns>
        private static IMetricServiceClient GetMetricServiceClient(IServiceCatalogProvider catalog, AuthenticationServiceClient authClient, ITenantProvider tenantProvider)
        {
            try
            {
                // A missing MetricService entry or URL raises InvalidOperationException. Every
                // failure here is rewrapped in a general exception that keeps the original as its
                // inner exception.
                var metricServiceUrl = catalog.GetService("MetricService")?.Url;
                if (metricServiceUrl == null)
                {
                    throw new InvalidOperationException("The address for 'MetricService' could not be found in the service catalog.");
                }

                var metricOptions = new MetricClientOptions(new Uri(metricServiceUrl), authClient, tenantProvider);

                return new MetricServiceClient(metricOptions);
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred while creating Metric Service Client.", ex);
            }
        }

        /// <summary>
        /// Prepares the single file object.
        /// </summary>
        /// <param name="fileBytes"></param>
        /// <param name="fileId"></param>
        /// <returns></returns>
        private static SendFile PrepareSingleFileObject(byte[] fileBytes, string fileId)
        {
            SendFile sendFile = new SendFile();
            // Builds a single-file transfer with file-level FileName and FileID parameters, then
            // one ContentAnalysis event whose parameters are Profile "1" and JobID.
            sendFile.PrepareSingleFileTransfer(fileBytes);
            sendFile.AddParametertoSingleFile("FileName", "test.txt");
            sendFile.AddParametertoSingleFile("FileID", fileId);
            sendFile.AddEventtoSingleFile("ContentAnalysis");
            sendFile.AddParametertoSingleFileEvent(PROFILE_PROPERTY, PROFILE_PROPERTY_VALUE);
            sendFile.AddParametertoSingleFileEvent("JobID", "SystemTestJob");
            return sendFile;

        }

        /// <summary>
        /// Adapts Stream to be seekebale.
        /// Creates a new stream is needed, otherwise returns given one.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private Stream WrapToSeekableStream(Stream stream)
        {
            Stream seekableStream;
            // A seekable stream is returned as is. Otherwise its content is copied into a
            // TempStream, and the original stream is not disposed here.
            if (stream.CanSeek)
            {
                seekableStream = stream;
            }
            else
            {
                seekableStream = new TempStream(4 * 1024 * 1024);
                Cloud.Streams.StreamHelper.CopyStreamDataAsync(this, stream, seekableStream, null, CancellationToken.None).GetAwaiter().GetResult();
            }

            // The result is always positioned at 0, whether it is the original stream or the copy.
            if (seekableStream.Position != 0)
            {
                seekableStream.Seek(0, SeekOrigin.Begin);
            }

            return seekableStream;
        }

        /// <summary>
        /// Writes the entry.
        /// </summary>
        /// <param name="factory">The job factory.</param>
        /// <param name="coreJobId">The core job identifier.</param>
        /// <param name="mileStone">The mile stone.</param>
        /// <param name="activityName">Name of the activity.</param>
        /// <param name="message">The message.</param>
        /// <param name="messageType">Type of the message.</param>
        private static void WriteEntry(ICoreServiceFactory factory, Guid coreJobId, string mileStone, string activityName, string message, EntryType messageType)
        {
            // Starts the retry chain with a count of 0.
            WriteEntry(factory, coreJobId, mileStone, activityName, message, messageType, 0);
        }

        /// <summary>
        /// Writes the entry.
        /// </summary>
        /// <param name="factory">The job factory.</param>
        /// <param name="coreJobId">The core job identifier.</param>
        /// <param name="mileStone">The mile stone.</param>
        /// <param name="activityName">Name of the activity.</param>
        /// <param name="message">The message.</param>
        /// <param name="messageType">Type of the message.</param>
        /// <param name="retryCount">The retry count.</param>
        private static void WriteEntry(ICoreServiceFactory factory, Guid coreJobId, string mileStone, string activityName, string message, EntryType messageType, int retryCount)
        {
            try
            {
                // A new job service client is created on every attempt.
                var jobClient = GetJobServiceClient(factory).GetAwaiter().GetResult();
                // Id and JobId are left empty in the DTO, since coreJobId is passed separately to
                // the write call. The event time is recorded in UTC.
                var entry = new JobJournalEntryDTO()
                {
                    Id = System.Guid.Empty,
                    JobId = System.Guid.Empty,
                    HostName = Environment.MachineName,
                    Name = "JournalEntry",
                    Milestone = mileStone,
                    ActivityName = activityName,
                    EntryType = messageType,
                    Message = message,
                    EventTime = DateTime.UtcNow,
                    Properties = new ODataPropertyBag<string>()
                };
                jobClient.WriteJournalEntryAsync(coreJobId, entry);
            }
            catch (Exception exception)
            {
                // Only two transient errors, matched by message substring, are retried: up to 5
                // more times with a one-second pause each, so at most 6 attempts. Past that, or
                // for any other error, the exception is rethrown. Retries recurse, so the final
                // failure rethrows from the innermost call.
                if (exception.Message.Contains("Collection was modified; enumeration operation may not execute.") ||
                    exception.Message.Contains("Resolution of the dependency failed, type ="))
                {
                    if (retryCount < 5)
                    {
                        System.Threading.Thread.Sleep(1000);
                        retryCount++;
                        WriteEntry(factory, coreJobId, mileStone, activityName, message, messageType, retryCount);
                    }
                    else
                    {
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }
        }

        private async Task<bool> IsLicenseDisabled(ICoreServiceFactory factory, string userName, string password)
        {
            // License checks run only in on-premises mode; in any other mode the result is false.
            if (SettingHelper.IsOnPremMode()) //cloud mode doesn't support license service currently
            {
                var appId = new Guid(SettingHelper.GetSettingValue("AppId"));
                var clientId = SettingHelper.GetSettingValue("ClientId");
                var tokenUri = SettingHelper.GetSettingValue("BrabefenTokenUri");
                // The auth endpoint keeps everything before the last "/Token", matched
                // case-insensitively, so a value ending in /auth/Token loses only the /Token
                // suffix.
                var authEndPoint = tokenUri.Substring(0, tokenUri.LastIndexOf("/Token", StringComparison.OrdinalIgnoreCase));
                var licenseServiceUri = SettingHelper.GetSettingValue("LicenseServiceUri");

                var authOptions = new AuthenticationClientOptions(new Uri(authEndPoint), clientId);
                var authClient = new AuthenticationServiceClient(authOptions);

                await authClient.AuthenticateAsync(userName, password).ConfigureAwait(false);

                var traceEventProvider = factory.GetTraceEventProvider("WorkflowComponent");

                var licenseClient = LicenseClientFactory.CreateClient(new Uri(licenseServiceUri), authClient, traceEventProvider);
                // The license lookup is blocked on, and only the Disabled status yields true.
                var licenseResult = licenseClient.GetUserAppLicense(appId).Result;
                if (licenseResult.LicenseStatus.Equals(Cloud.Core.Licensing.Client.Models.AppLicenseStatus.Disabled))
                {
                    return true;
                }
            }

            return false;
        }

        public string GetAccessToken()
        {
            // Credentials come from app settings, while the endpoint depends on the mode.
            string clientId = ConfigurationManager.AppSettings["SystemClientId"];
            string userName = ConfigurationManager.AppSettings["SystemLogin"];
            string password = ConfigurationManager.AppSettings["SystemSecret"];

            string endPoint;
            if (SettingHelper.IsCloudMode())
            {
                // Cloud mode trims the token URI before its last /Token, as in the license check.
                // Other modes append /Token to the SCM token URI instead.
                var tokenUri = SettingHelper.GetSettingValue("BrabefenTokenUri");
                endPoint = tokenUri.Substring(0, tokenUri.LastIndexOf("/Token", StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                endPoint = SettingHelper.GetSettingValue("SCMTokenUri") + "/Token";
            }

            return GetToken(clientId, userName, password, endPoint);
        }
    }
}
