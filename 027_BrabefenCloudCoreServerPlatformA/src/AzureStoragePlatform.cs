/*
 * Describes the Azure Storage platform to the rest of the program: a fixed table of capability
 * flags, a one-at-a-time parallelism hint, and two entry points that reach the storage service.
 * CreateSessionAsync refuses incomplete connections and hands the connection to a new
 * AzureStoragePlatformSession, which it returns only once it has opened. ClaimAccessToken checks
 * an existing connection by listing its containers and returns that same connection, turning any
 * failure into one logged error. The retry factory goes to every session and storage client built
 * here, and the metric client goes to each session.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Utilities.ExternalOAuthClient;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Metrics;

namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    public class AzureStoragePlatform : PlatformBase
	{
		#region fields
		/// <summary>
		/// Built once by Reset and only read afterwards; any key missing from it counts as
		/// unsupported in HasCapability.
		/// </summary>
		private IReadOnlyDictionary<PlatformCapabilities, bool> _capabilities;
        private readonly IMetricServiceClient _metricClient;
        private readonly IRetryFactory _retryFactory;
        private const string X_MS_VERSION = "2015-12-11";
        private const string CONNECTION_ERROR_MESSAGE = "Something went wrong while creating connection";
		#endregion

        #region constructors
        public AzureStoragePlatform(IMetricServiceClient metricClient, IRetryFactory retryFactory, ITraceEventProvider logger,
            ICloudConnectionIssuerRepository connectionIssuerManager, ICloudConnectionRepository connectionManager)
			: base(logger, connectionManager, connectionIssuerManager)
		{
            // Reset fills the capability table and the parallelism hint; it touches neither
            // injected dependency, so running it before they are assigned changes nothing.
            Reset();
            _metricClient = metricClient;
            _retryFactory = retryFactory;
		}
		#endregion
        
        #region properties
        public override IReadOnlyDictionary<PlatformCapabilities, bool> Capabilities => _capabilities;

        public override PlatformType PlatformType => PlatformType.AzureStorage;
        #endregion

        #region public methods
        public override async Task<IPlatformSession> CreateSessionAsync(ICloudConnection cn)
		{
			Guard.ArgumentNotNull(cn, "cn");
			// An incomplete connection is refused here, before any session object is made or any
			// request is sent.
			if (cn.Incomplete)
			    throw new InvalidConnectionException(
					"Can not create session using unauthorized connection. Please authorize connection before acting on it");
		  
            AzureStoragePlatformSession session = new AzureStoragePlatformSession(_metricClient, _retryFactory, null);
            // If opening fails, the exception propagates and no session is returned to the caller.
            await session.OpenAsync(cn).ConfigureAwait(false);
			return session;
		}

        public override async Task<ICloudConnection> ClaimAccessToken(ICloudConnectionIssuer issuer, string authCode, string resourceUri = null,
           ICloudConnection currentConnection = null)
		{
            // The resource address and the token come from this connection itself, not from the
            // issuer, authCode or resourceUri arguments.
            Guard.ArgumentNotNull(currentConnection, nameof(currentConnection));

            string resourceReference = currentConnection.ResourceUri;

			RequestHandler handler = new RequestHandler();
            AzureStorageServiceClient client = new AzureStorageServiceClient(_retryFactory, handler);
			try
			{
                // Listing containers acts as a probe that the stored token still grants access,
                // and its result is discarded; a null or malformed ResourceUri makes the Uri
                // constructor throw inside the try, so it is reported the same way.
                await client.EnumerateContainersAsync(new Uri(resourceReference), currentConnection.AccessToken, -1, "", "")
                            .ConfigureAwait(false);
		    }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                // Every failure, whether from the address, the token or the service, is logged and
                // rethrown under one generic message, with the original kept as the inner
                // exception.
                throw new ApplicationException(CONNECTION_ERROR_MESSAGE, ex);
            }

			// On success the caller gets back the very same connection instance, unchanged.
			return currentConnection;
		}
        public override bool HasCapability(PlatformCapabilities capability)
        {
            // A flag counts only if it is present and true: HasFiles gives true, HasFolders gives
            // false, and a capability absent from the table also gives false rather than throwing.
            return _capabilities.ContainsKey(capability) && _capabilities[capability];
        }
        #endregion
        
        #region private methods
        private void Reset()
        {
            // The table is built only if it is not already present, while the parallelism hint
            // below is set on every call.
            if (_capabilities == null)
            {
                _capabilities = new Dictionary<PlatformCapabilities, bool>
                                   {
                                       {PlatformCapabilities.SupportsSameSiteMigrationJobs, false},
                                       {PlatformCapabilities.CrossEnvironment, true},
                                       {PlatformCapabilities.CanOpenWizard, true},
                                       {PlatformCapabilities.SupportsMetadataMatching, false},
                                       {PlatformCapabilities.SupportsMetadataProps, false},
                                       {PlatformCapabilities.HasFolders, false},
                                       {PlatformCapabilities.HasLibraries, true},
                                       {PlatformCapabilities.HasWeb, true},
                                       {PlatformCapabilities.HasFiles, true},
                                       {PlatformCapabilities.HasRecycleBin, true},
                                       {PlatformCapabilities.HasProjectSite, true},
                                       {PlatformCapabilities.HasBucket, true},
                                       {PlatformCapabilities.CanTruncateNodes, false},
                                       {PlatformCapabilities.CanClassifyNodes, false},
                                       {PlatformCapabilities.CanRollCredential, true},
                                       {PlatformCapabilities.HasDisplayVersion, true},
                                       {PlatformCapabilities.IsAuthenticatedUsingUpn, true},
                                       {PlatformCapabilities.CanCreateUser, true},
                                       {PlatformCapabilities.CanCreateUserGroups, true},
                                       {PlatformCapabilities.HasCloudPickles, false},
                                       {PlatformCapabilities.HasSharingSettings, false},
                                       {PlatformCapabilities.HasPermissions, false},
                                       {PlatformCapabilities.HasAppPermissions, false},
                                       {PlatformCapabilities.RestoresOnly, true},
                                       {PlatformCapabilities.SupportsStaging, true},
                                       {PlatformCapabilities.SupportsPassthroughMigration, false},
                                       {PlatformCapabilities.SupportsDeltaMigration, false},
                                       {PlatformCapabilities.SupportsStagingMachine, true},
                                       {PlatformCapabilities.SupportsServerContainers, false},
                                       {PlatformCapabilities.CanIgnoreNodeNotFound, true},
                                       {PlatformCapabilities.HasAzureStorageAccount, false},
                                       {PlatformCapabilities.HasSourceStorageConstraints, false},
                                       {PlatformCapabilities.HasTargetStorageConstraints, false},
                                       {PlatformCapabilities.SupportsBulkCreateWeb, false},
                                       {PlatformCapabilities.HasSpecializedColumns, false},
                                       {PlatformCapabilities.HasDateTimePolicy, false},
                                       {PlatformCapabilities.HasVersioning, false},
                                       {PlatformCapabilities.HasLists, true},
                                       {PlatformCapabilities.ParentDeleteWithChildren, false},
                                       {PlatformCapabilities.IndividualFileRestore, false},
                                       {PlatformCapabilities.HasSiteCollections, false},
                                       {PlatformCapabilities.HasUserMapping, false},
                                       {PlatformCapabilities.SupportsScheduling, false}
                                   };
            }
            // One degree of parallelism tells callers that honor this hint to run work against
            // this platform one operation at a time.
            RecommendedParallelOptions = new ParallelOptions { MaxDegreeOfParallelism = 1 };
        }
        #endregion
    }
}
