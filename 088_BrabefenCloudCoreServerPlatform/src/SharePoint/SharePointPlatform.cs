/*
 * Creates SharePoint Online sessions from stored cloud connections and checks that a connection's
 * user holds minimal required permissions on its site. The factory constructor resolves its
 * dependencies and chains into the explicit constructor. That constructor hands the logger and the
 * connection repositories to the base class and keeps the rest for building sessions.
 * CreateSessionAsync rejects unusable connections, then builds a session and opens it on the
 * connection. CheckPermission loads the site's effective permissions through an OperationScope and
 * throws when they fall short.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Platform.SharePoint.Common;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Metrics;

namespace Brabefen.Cloud.Core.Server.Platform.SharePoint
{
    public class SharePointPlatform : Common.SharePointCommonPlatform
    {
        private IMetricServiceClient _metricClient;
        private IRetryFactory _retryFactory;

        private IConfigurationManager _configManager;
        private IRequestHandler _handler;

        /// <summary>
        /// The same object returned by GetConnectionManager is passed as both the connection
        /// repository and the issuer repository.
        /// </summary>
        public SharePointPlatform(ICoreServiceFactory factory, IMetricServiceClient metricClient)
            : this(factory.GetRetryFactory(),
                  factory.GetTraceEventProvider("PlatformComponent"),
                  factory.GetConnectionManager(), factory.GetConnectionManager(), factory.GetConfigurationManager(),
                  metricClient, new RequestHandler())
        {
        }
        public SharePointPlatform(IRetryFactory retryFactory, ITraceEventProvider logger, ICloudConnectionRepository connectionManager
            , ICloudConnectionIssuerRepository issuerManager, IConfigurationManager configManager, IMetricServiceClient metricClient, IRequestHandler handler)
            : base(logger, connectionManager, issuerManager)
        {
            _retryFactory = retryFactory;
            _metricClient = metricClient;
            _configManager = configManager;
            _handler = handler;
        }

        public override async Task<IPlatformSession> CreateSessionAsync(ICloudConnection cn)
        {
            Guard.ArgumentNotNull(cn, nameof(cn));
            // An inactive connection is treated as deleted and an incomplete one as unauthorized;
            // either stops creation before a session object exists.
            if (cn.Inactive)
                throw new InvalidConnectionException("Can not create session using deleted connection");

            if (cn.Incomplete)
                throw new InvalidConnectionException("Can not create session using unauthorized connection. " +
                                                     "Please authorize connection before acting on it");

            SharePointPlatformSession session = new SharePointPlatformSession(_retryFactory, _connectionManager,
                _connectionIssuerManager, _configManager, _metricClient, _handler, _logger);
            // The session is returned only after OpenAsync completes, so callers always receive an
            // opened session; a failure while opening propagates and no session is returned.
            await session.OpenAsync(cn).ConfigureAwait(false);
            return session;
        }

        public override async Task<IPlatformSession> CreateImpersonatedSessionAsync(ICloudConnection cn, string asUser)
        {
            // Not Implemented
            throw new NotImplementedException();
        }

        protected override void CheckPermission(ICloudConnection currentConnection)
        {
            // The scope uses the "SP" retry policy and targets the connection's ResourceUri, so
            // its ClientContext points at that site.
            using (OperationScope scope = new OperationScope(_retryFactory, currentConnection, _retryFactory.GetRetryPolicy("SP"), currentConnection.ResourceUri))
            {
                // The error message fills the base class's CONTRIBUTE_PERMISSIONS_ERR_MSG format
                // with the site's ResourceUri.
                string errString = string.Format(CONTRIBUTE_PERMISSIONS_ERR_MSG,"site " + currentConnection.ResourceUri);
                
                // Left null when loading fails; that exception is only traced at info level, and
                // the null is still handed to the permission check below.
                Microsoft.SharePoint.Client.BasePermissions permissions = null;
                try
                {
                    // Get request web
                    scope.ClientContext.Load(scope.ClientContext.Web, w => w.EffectiveBasePermissions);
                    scope.ClientContext.ExecuteQuery();
                    permissions = scope.ClientContext.Web.EffectiveBasePermissions;
                }
                catch (Exception exc)
                {
                    //User Cannot Access
                    _logger.TraceInfo(exc.Message);
                }
                if (DoesUserHaveMinimalRequiredPermissions(permissions) == false)
                {
                    throw new Exception(errString);
                }
            }
        }

        public override Brabefen.Cloud.Core.Interfaces.Constants.PlatformType PlatformType => Brabefen.Cloud.Core.Interfaces.Constants.PlatformType.SharePointOnline;

        
    }
}
