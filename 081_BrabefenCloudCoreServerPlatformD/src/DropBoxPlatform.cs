/*
 * Adapts Dropbox to the shared platform model: it checks that a connection is usable, opens plain
 * or impersonated sessions on it, and reports a fixed table of what the platform can and cannot
 * do. The constructor runs Reset, which fills that table and sets the recommended parallelism.
 * Each session is a new DropBoxPlatformSession. All sessions share the metric client, retry
 * factory, logger and the two repositories held by this platform. OAuth token claiming is handed
 * to the base class unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Utilities.ExternalOAuthClient;

using Brabefen.Cloud.Metrics;

using ArgumentNullException = System.ArgumentNullException;
using InvalidConnectionException = Brabefen.Cloud.Core.Interfaces.InvalidConnectionException;

namespace Brabefen.Cloud.Core.Server.Platform.DropBox
{
    public class DropBoxPlatform : PlatformBase
    {
        #region Instance Fields

        /// <summary>
        /// Capability table built by Reset. It is not readonly because it is assigned in Reset
        /// rather than directly in a constructor, and it is set before any member below can read
        /// it.
        /// </summary>
        private IReadOnlyDictionary<PlatformCapabilities, bool> _capabilities;

        private readonly IMetricServiceClient _metricClient;
        private readonly IRetryFactory _retryFactory;

        #endregion

        #region Constructors

        /// <summary>
        /// Pulls every dependency from the factory, so a null factory throws NullReferenceException
        /// before the base constructor runs. The result of GetConnectionManager is passed for both
        /// the connection repository and the issuer repository, so that object must implement both
        /// interfaces.
        /// </summary>
        public DropBoxPlatform(ICoreServiceFactory factory, IMetricServiceClient metricClient)
            : this(factory.GetRetryFactory(),
                   factory.GetTraceEventProvider("PlatformComponent"),
                   factory.GetConnectionManager(),
                   factory.GetConnectionManager(),
                   metricClient)
        {
        }

        public DropBoxPlatform(IRetryFactory retryFactory,
                               ITraceEventProvider logger,
                               ICloudConnectionRepository connectionManager,
                               ICloudConnectionIssuerRepository issuerManager,
                               IMetricServiceClient metricClient)
            : base(logger, connectionManager, issuerManager)
        {
            // Reset touches only the capability table and RecommendedParallelOptions, so calling
            // it before the two field assignments below changes nothing it depends on.
            Reset();

            _metricClient = metricClient;
            _retryFactory = retryFactory;
        }

        #endregion

        /// <inheritdoc />
        public override async Task<IPlatformSession> CreateSessionAsync(ICloudConnection cn)
        {
            Guard.ArgumentNotNull(cn, "cn");
            // The deleted check comes first, so a connection that is both inactive and incomplete
            // gets the deleted-connection message.
            if (cn.Inactive)
            {
                throw new InvalidConnectionException("Can not create session using deleted connection");
            }
            else if (cn.Incomplete)
            {
                throw new InvalidConnectionException(
                    "Can not create session using unauthorized connection. Please authorize connection before acting on it");
            }
            // A fresh session is built on every call rather than cached, so callers own the
            // returned session.
            var session = new DropBoxPlatformSession(_metricClient, _connectionManager, _connectionIssuerManager,
                                                     _logger, _retryFactory);
            // The session is returned only after OpenAsync has completed; if opening throws, the
            // exception propagates and the session is dropped.
            await session.OpenAsync(cn).ConfigureAwait(false);
            return session;
        }

        /// <inheritdoc />
        public override async Task<IPlatformSession> CreateImpersonatedSessionAsync(ICloudConnection cn, string asUser)
        {
            // Same validation as CreateSessionAsync, written as two separate ifs but with the same
            // order and messages. asUser is not checked here and goes straight to
            // OpenImpersonatedAsync.
            Guard.ArgumentNotNull(cn, "cn");

            if (cn.Inactive)
            {
                throw new InvalidConnectionException("Can not create session using deleted connection");
            }

            if (cn.Incomplete)
            {
                throw new InvalidConnectionException(
                    "Can not create session using unauthorized connection. Please authorize connection before acting on it");
            }

            var session = new DropBoxPlatformSession(_metricClient, _connectionManager, _connectionIssuerManager,
                                                     _logger, _retryFactory);
            await session.OpenImpersonatedAsync(cn, asUser).ConfigureAwait(false);
            return session;
        }

        /// <inheritdoc />
        public override string GetUserToImpersonate(CloudUser loc)
        {
            // The user's Id is the value used as the impersonation target for this platform. A
            // null loc throws NullReferenceException here.
            return loc.Id;
        }

        #region Properties

        public override PlatformType PlatformType
        {
            get { return PlatformType.DropBox; }
        }

        public override IReadOnlyDictionary<PlatformCapabilities, bool> Capabilities
        {
            get { return _capabilities; }
        }

        public override bool HasCapability(PlatformCapabilities capability)
        {
            // A capability missing from the table counts as unsupported, just like one stored as
            // false. For example, CanMigrateVersions is stored as false and gives false, while
            // CanSearch is stored as true and gives true.
            return (_capabilities.ContainsKey(capability) && _capabilities[capability]);
        }

        #endregion

        /// <inheritdoc />
        public override async Task<ICloudConnection> ClaimAccessToken(ICloudConnectionIssuer issuer, string authCode,
            string resourceUri = null, ICloudConnection currentConnection = null)
        {
            // No Dropbox-specific handling; resourceUri and currentConnection pass through with
            // their defaults of null.
            return await base.ClaimOAuthAccessToken(issuer, authCode, resourceUri, currentConnection).ConfigureAwait(false);
        }

        #region Implementation

        private void Reset()
        {
            // The null check means the table is built only once, even if Reset runs again.
            // Changing an entry below changes what both Capabilities and HasCapability report for
            // every DropBoxPlatform.
            if (_capabilities == null)
            {
                _capabilities = new Dictionary<PlatformCapabilities, bool>()
                                {
                                    { PlatformCapabilities.CanResetPassword, true },
                                    { PlatformCapabilities.CanSearchByEmail, true },
                                    { PlatformCapabilities.CanCreateUsers, true },
                                    { PlatformCapabilities.CanChargeForOverage, false },
                                    { PlatformCapabilities.CanSetQuotaForUser, false },
                                    { PlatformCapabilities.ProvidesCreationTime, true },
                                    { PlatformCapabilities.ProvidesDeletionTime, true },
                                    { PlatformCapabilities.ProvidesModificationTime, true },
                                    { PlatformCapabilities.ProvidesLastAccessTime, true },
                                    { PlatformCapabilities.ProvidesItemCount, true },
                                    { PlatformCapabilities.ProvidesTotalSizeBytes, true },
                                    { PlatformCapabilities.ProvidesAvailableSpaceBytes, true },
                                    { PlatformCapabilities.CanRetrieveSecurity, true },
                                    { PlatformCapabilities.UsesMigrationSubscriptions, false },
                                    { PlatformCapabilities.CanSetSecurity, true },
                                    { PlatformCapabilities.UsesUploadScanning, false },
                                    { PlatformCapabilities.CanRetrieveDetailedSecurity, true },
                                    { PlatformCapabilities.CanSetDetailedSecurity, false },
                                    { PlatformCapabilities.IsMigrationSecurityTarget, false },
                                    { PlatformCapabilities.IsMigrationSecuritySource, false },
                                    { PlatformCapabilities.CanMigrateVersions, false },
                                    { PlatformCapabilities.CanMigrateMetadata, true },
                                    { PlatformCapabilities.CanMigrateFolders, true },
                                    { PlatformCapabilities.CanMigrateFiles, true },
                                    { PlatformCapabilities.CanMigrateSharing, true },
                                    { PlatformCapabilities.CanListUsers, true },
                                    { PlatformCapabilities.CanListGroups, true },
                                    { PlatformCapabilities.CanRetrieveUsage, true },
                                    { PlatformCapabilities.CanRetrieveQuota, true },
                                    { PlatformCapabilities.CanMigrateItemHistory, false },
                                    { PlatformCapabilities.CanImpersonate, true },
                                    { PlatformCapabilities.CanEnumerateContent, true },
                                    { PlatformCapabilities.UsesDynamicMigrationSubscriptions, false },
                                    { PlatformCapabilities.UsesStandardMigrationSubscriptions, false },
                                    { PlatformCapabilities.UsesComparisonBasedMigrationSubscriptions, false },
                                    {
                                        PlatformCapabilities.UsesIncrementalItemDeltaComparison,
                                        false
                                    },
                                    { PlatformCapabilities.UsesAutomaticResumption, false },
                                    { PlatformCapabilities.UsesDynamicSearchScope, true },
                                    { PlatformCapabilities.CanUploadByTar, false },
                                    { PlatformCapabilities.CanUploadByZip, false },
                                    { PlatformCapabilities.CanSearchByName, true },
                                    { PlatformCapabilities.CanSearch, true },
                                    { PlatformCapabilities.CanMigrateLibrarySettings, false }
                                };
            }

            // Unlike the table, this property is set again on every Reset. A
            // MaxDegreeOfParallelism of 1 recommends that callers run this platform's work one
            // operation at a time.
            this.RecommendedParallelOptions =
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = 1
                };
        }

        #endregion
    }
}
