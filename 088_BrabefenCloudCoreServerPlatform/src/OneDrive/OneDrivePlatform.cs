/*
 * Describes the OneDrive platform to the rest of the server: it reports a fixed capability table,
 * opens sessions for connections, and checks that a connection's account can use its default
 * document library. The platform only holds shared dependencies and passes them all to each
 * OneDrivePlatformSession it builds. Both session methods reject null, inactive and incomplete
 * connections before building a session, and return it only once opened. The permission check runs
 * inside an OperationScope and throws one exception, with any query error as its inner exception,
 * when the loaded permissions fail the base class's minimum check.
 */
namespace Brabefen.Cloud.Core.Server.Platform.OneDrive
{
    using System;

    using Interfaces;
    using Interfaces.Utilities;
    using Metrics;
    using Microsoft.SharePoint.Client;
    using SharePoint.Common;

    using System.Collections.Generic;
    using System.Threading.Tasks;

    public class OneDrivePlatform : SharePointCommonPlatform
    {
        #region fields

        private IMetricServiceClient _metricClient;
        private IRetryFactory _retryFactory;
        /// <summary>
        /// Title of the list whose effective permissions CheckPermission reads; it also ends the
        /// list label shown in the error message.
        /// </summary>
        const string DEFAULT_LIST_NAME = "Documents";
        private IConfigurationManager _configManager;
        private IRequestHandler _handler;
        #endregion

        #region Constructors 

        /// <summary>
        /// Pulls every dependency from the factory and creates a new RequestHandler. The connection
        /// manager is fetched twice and cast to both repository interfaces, so it must implement
        /// both or construction fails with InvalidCastException.
        /// </summary>
        public OneDrivePlatform(ICoreServiceFactory factory, IMetricServiceClient metricClient) : this(factory.GetRetryFactory(), factory.GetTraceEventProvider("PlatformComponent"), (ICloudConnectionRepository)factory.GetConnectionManager(), (ICloudConnectionIssuerRepository)factory.GetConnectionManager(), factory.GetConfigurationManager(), metricClient, new Brabefen.Cloud.Core.Web.RequestHandler())
        { }
        
        /// <summary>
        /// Backs both Capabilities and HasCapability; an entry set to false and a capability
        /// missing from the table are both reported as unsupported. As a field initializer it is
        /// filled before either constructor body runs.
        /// </summary>
        protected IReadOnlyDictionary<PlatformCapabilities, bool> _capabilities = new Dictionary<PlatformCapabilities, bool>() {
            {PlatformCapabilities.Authenticate, true},           
            {PlatformCapabilities.Copy, true},
            {PlatformCapabilities.CopyOnlyModifiedItems, true},
            {PlatformCapabilities.CopyPermissions, false},
            {PlatformCapabilities.CopyPermissionsOvewrite, false},
            {PlatformCapabilities.CreateContainers, true},
            {PlatformCapabilities.CreateLinks, true},            
            {PlatformCapabilities.Delete, true},
            {PlatformCapabilities.DirectCopyBetweenSameVendor, true},
            {PlatformCapabilities.DownloadFiles, true},
            {PlatformCapabilities.DownloadList, true},
            {PlatformCapabilities.Export, true},
            {(PlatformCapabilities)12, true},
            {PlatformCapabilities.GetAllUsersAndGroupsForTenant, false},
            {PlatformCapabilities.GetContainerContent, true},
            {PlatformCapabilities.GetContainers, false},
            {PlatformCapabilities.GetContainers_WithCustomFieldsLoaded, true},
            {PlatformCapabilities.GetContainers_WithPermissionsLoaded, false},
            {PlatformCapabilities.GetDeltaSinceLastDownload, false},
            {PlatformCapabilities.GetGroupsByContainer, false},
            {PlatformCapabilities.GetGroupsBySite, false},
            {(PlatformCapabilities)21, true},
            {(PlatformCapabilities)22, true},
            {(PlatformCapabilities)23, true},
            {(PlatformCapabilities)24, true},
            {(PlatformCapabilities)25, true},
            {(PlatformCapabilities)26, true},
            {(PlatformCapabilities)28, true},
            {(PlatformCapabilities)29, true},
            {(PlatformCapabilities)30, true},
            {(PlatformCapabilities)31, true},
            {(PlatformCapabilities)32, true},
            {(PlatformCapabilities)33, true},
            {(PlatformCapabilities)34, true},
            {(PlatformCapabilities)35, true},
            {PlatformCapabilities.ReceiveCloudEvents, false},
            {PlatformCapabilities.Rename, true},
            {PlatformCapabilities.Search, true},
            {PlatformCapabilities.SearchWithResults, true },
            {PlatformCapabilities.ReplaceUserNames, true },
            {PlatformCapabilities.DownloadItem, true },
            {PlatformCapabilities.Upload, true },
            {PlatformCapabilities.CheckAgentExists, true },
            {PlatformCapabilities.GetContainerDetail, false }
        };
        #endregion
        #region constructors

        /// <summary>
        /// The logger and both repositories go to the base class; the rest are kept for building
        /// sessions and checking permissions, with no null checks here.
        /// </summary>
        public OneDrivePlatform(IRetryFactory retryFactory, ITraceEventProvider logger, ICloudConnectionRepository connectionManager, ICloudConnectionIssuerRepository issuerManager, IConfigurationManager configManager, IMetricServiceClient metricClient, IRequestHandler handler) : base(logger, connectionManager, issuerManager)
        {
            _retryFactory = retryFactory;
            _metricClient = metricClient;
            _configManager = configManager;
            _handler = handler;
        }
        #endregion 
        #region properties 

        public override Brabefen.Cloud.Core.Interfaces.Constants.PlatformType PlatformType => Brabefen.Cloud.Core.Interfaces.Constants.PlatformType.OneDrive;
        public override IReadOnlyDictionary<PlatformCapabilities, bool> Capabilities => _capabilities;
        #endregion

        /// <summary>
        /// Validates the connection, builds a new session that shares this platform's dependencies,
        /// and opens it before returning, so callers get an opened session or an exception.
        /// </summary>
        public override async Task<IPlatformSession> CreateSessionAsync(ICloudConnection cn)
        {
            Guard.ArgumentNotNull(cn, nameof(cn));

            // Inactive is tested first, so a connection that is both inactive and incomplete gets
            // the deleted-connection message.
            if (cn.Inactive)
            {
                throw new Brabefen.Cloud.Core.Interfaces.InvalidConnectionException("Can not create session using deleted connection");
            }
            else if (cn.Incomplete)
            {
                throw new Brabefen.Cloud.Core.Interfaces.InvalidConnectionException("Can not create session using unauthorized connection. Please authorize connection before acting on it");
            }

            var session = new OneDrivePlatformSession(_retryFactory, _connectionManager, _connectionIssuerManager, _configManager, _metricClient, _handler, this._logger);

            await session.OpenAsync(cn).ConfigureAwait(false);

            return session;
        }

        public override bool HasCapability(PlatformCapabilities capability)
        {
            // ContainsKey guards the indexer, which would throw KeyNotFoundException for an
            // unlisted capability; such capabilities return false instead.
            return _capabilities.ContainsKey(capability) && _capabilities[capability];
        }

        /// <summary>
        /// Same checks and construction as CreateSessionAsync, but the session is opened as asUser,
        /// which is passed on unchecked.
        /// </summary>
        public override async Task<IPlatformSession> CreateImpersonatedSessionAsync(ICloudConnection cn, string asUser)
        {
            Guard.ArgumentNotNull(cn, nameof(cn));

            if (cn.Inactive)
            {
                throw new Brabefen.Cloud.Core.Interfaces.InvalidConnectionException("Can not create session using deleted connection");
            }
            else if (cn.Incomplete)
            {
                throw new Brabefen.Cloud.Core.Interfaces.InvalidConnectionException("Can not create session using unauthorized connection. Please authorize connection before acting on it");
            }

            var session = new OneDrivePlatformSession(_retryFactory, _connectionManager, _connectionIssuerManager, _configManager, _metricClient, _handler, this._logger);

            await session.OpenImpersonatedAsync(cn, asUser).ConfigureAwait(false);

            return session;
        }


        protected override void CheckPermission(ICloudConnection currentConnection)
        {
            using (var op = new OperationScope(_retryFactory, currentConnection, _retryFactory.GetRetryPolicy("OD"), currentConnection.ResourceUri))
            {
                // Used only in the error message; for a ResourceUri of "a/b/" the trailing slash
                // is trimmed, giving "OneDrive a/b/Documents".
                var listTitle = "OneDrive " + currentConnection.ResourceUri.TrimEnd('/') + "/" + DEFAULT_LIST_NAME;
                var errorMessage = String.Format(CONTRIBUTE_PERMISSIONS_ERR_MSG, listTitle);
                BasePermissions perm = null;
                Exception permissionError = null;
                try
                {
                    var SPlist = op.ClientContext.Web.Lists.GetByTitle(DEFAULT_LIST_NAME);
                    if (SPlist != null)
                    {
                        // CSOM sends the list lookup and the permission load to the server only on
                        // ExecuteQuery, so a missing list or denied access surfaces there and
                        // lands in the catch.
                        op.ClientContext.Load(SPlist, l => l.EffectiveBasePermissions);
                        op.ClientContext.ExecuteQuery();
                        perm = SPlist.EffectiveBasePermissions;
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and kept rather than rethrown, so perm stays null and
                    // DoesUserHaveMinimalRequiredPermissions makes the decision; if it rejects,
                    // the kept error becomes the inner exception.
                    _logger.TraceInfo(ex.Message);
                    permissionError = ex;
                }
                if (!DoesUserHaveMinimalRequiredPermissions(perm))
                {
                    throw new Exception(errorMessage, permissionError);
                }
            }
        }
    }
}
