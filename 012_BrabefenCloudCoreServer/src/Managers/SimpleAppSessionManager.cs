using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Transactions;

namespace Brabefen.Cloud.Core.Server.Managers
{
    /// <summary>
    /// This class uses a configured SimpleSession table to provide a session management mechanism.  This 
    /// table does not supplement the conventional 'Session' table and cannot be used for cross-application
    /// session sharing.  Please only use it for testing, development or samples.
    /// </summary>
    [Obsolete("Do no use this class or any related 'SimpleSession' based request handlers.  The session table will be removed and this class will no longer function at that time.  Instead, retrieve access and refresh token related information directly from a UserContextProvider.", false)]
    public class SimpleAppSessionManager
        : Interfaces.IAppLocalSessionManager
    {
        #region State Management
        //There is a lock on this because multiple ensure refresh threads would be accessing simultaneously 
        //since this instance should be a singleton instance, it should be safe

        private readonly IServiceCatalogProvider _serviceCatalog;
        private readonly IConfigurationManager _config;
        private Lazy<IEntityRepository<SimpleAppSession>> _sessionRepository;
        private static System.Threading.SemaphoreSlim _ensureSessionLock = new System.Threading.SemaphoreSlim(1);
        #endregion

        /// <summary>
        /// Creates a new SimpleAppSessionManager instance with the provided configuration settings.  Configuration settings
        /// are expected to include the database connection string for the repository to be initialized.
        /// </summary>
        /// <param name="factory">A factory instance that will produce any authentication related dependencies</param>
        public SimpleAppSessionManager(ICoreServiceFactory factory)
            : this(factory, string.Empty)
        { }

        public SimpleAppSessionManager(ICoreServiceFactory factory, string configKey)
            :this(factory, factory.GetTenantProvider(), configKey)
        { }

        public SimpleAppSessionManager(ICoreServiceFactory factory, ITenantProvider tenantProvider, string connectionStringConfigKey)
        {
            Guard.ArgumentNotNull(factory, "factory");

            _serviceCatalog = factory.GetServiceCatalogProvider();
            _config = factory.GetConfigurationManager();
            _sessionRepository = new Lazy<IEntityRepository<SimpleAppSession>>(() => factory.GetRepository<SimpleAppSession>(tenantProvider.CurrentTenant, connectionStringConfigKey));
        }

        /// <summary>
        /// Stores the session
        /// </summary>
        /// <param name="session"></param>
        public void StoreSession(ApplicationSession session)
        {
            using (var tranScope = new TransactionScope())
            {
                RemoveSession(session.Id);
                _sessionRepository.Value.Add(session as SimpleAppSession);
                tranScope.Complete();
            }
        }

        #region Removal Methods
        /// <summary>
        /// Removes the existing session instance from the current SQL session instance.
        /// This functionality is not threadsafe and external sync management is advised.
        /// </summary>
        /// <param name="sessionId">The session's ID to be removed</param>
        public void RemoveSession(Guid sessionId)
        {
            _sessionRepository.Value.Delete(new SimpleAppSession { Id = sessionId });
        }
        #endregion

        /// <summary>
        /// Finds the session instance for the provided session ID
        /// </summary>
        /// <param name="sessionId">ID of the session to retrieve</param>
        /// <returns>A session instance matching the ID, or null if there is no instance available</returns>
        public ApplicationSession FindSessionById(Guid sessionId)
        {
            return _sessionRepository.Value.Fetch(new SimpleAppSession { Id = sessionId });
        }

        /// <summary>
        /// Removes the session instance from the underlying storage system
        /// </summary>
        /// <param name="sessionId">The id of the session to be invalidated</param>
        public void EndInteractiveSession(Guid sessionId)
        {
            RemoveSession(sessionId);
        }

        /// <summary>
        /// Creates an instance of the SimpleSession type.
        /// </summary>
        /// <param name="sessionId">The new session's ID</param>
        /// <param name="accessToken">The active access token</param>
        /// <param name="refreshToken">The active refresh token</param>
        /// <param name="appName">The name of the app creating the session</param>
        /// <param name="expiry">The expiry time of the access token</param>
        /// <returns>A new session instance constructed with the provided metadata</returns>
        public ApplicationSession CreateNewSession(Guid sessionId, string accessToken, string refreshToken, string appName, DateTime? expiry)
        {
            return new SimpleAppSession(appName) { Id = sessionId, AccessToken = accessToken, RefreshToken = refreshToken, AccessTokenExpiry = expiry };
        }

        /// <summary>
        /// Attempts to refresh the access token with the authentication service using the active refresh token.
        /// IdentityService must be configured as a service on the server in the ServiceCatalog.  This method will
        /// attempt to read the "AuthThumbprint", if available, and use this for authenticating SSL request to
        /// the Authentication service.
        /// </summary>
        /// <param name="sessionId">
        /// The ID of the session to be refreshed.
        /// </param>
        public async Task<ApplicationSession> RefreshSessionAsync(Guid sessionId)
        {
            //Get the session first - we need to know who this thing is.  We could force the caller to supply this, but probably better to ensure
            //the session is an active one.

            var session = SafeGetSession(sessionId);

            //Set up the auth client so we can request from it
            var authClient = GetAuthClientForSession(session);
            
            //Request from the client
            IAccessToken token = await authClient.RefreshAsync(session.RefreshToken).ConfigureAwait(false);

            //If successful, update the session local copy and store it back to the database
            session.AccessToken = token.Token;
            session.AccessTokenExpiry = token.Expiry;

            //This also might not be provided, though it would be provided in Oauth responses.  We can't assume just to be safe.
            if (!string.IsNullOrEmpty(token.RefreshToken))
            {
                session.RefreshToken = token.RefreshToken;
            }

            //Store it back up
            StoreSession(session);
            return session;
        }

        private AuthenticationServiceClient GetAuthClientForSession(ApplicationSession session)
        {
            var svcCatalogProvider = _serviceCatalog.GetService("IdentityService");
            var thumbprint = _config.GetSetting("AuthThumbprint");

            //We can optionally be provided a thumbprint for the cert, or we can just use the service URL and validate SSL using conventional methods.
            if (svcCatalogProvider == null)
            {
                throw new ArgumentOutOfRangeException("IdentityService must available in order to use the session refresh capabilities of the SimpleAppSessionManager.");
            }

            return new AuthenticationServiceClient(session.AppName, new Uri(svcCatalogProvider.Url), thumbprint, null);
        }

        private ApplicationSession SafeGetSession(Guid sessionId)
        {
            var session = FindSessionById(sessionId);
            if (session == null)
            {
                throw new ArgumentOutOfRangeException("SessionId must represent an existing session in order to perform a session refresh using the SimpleAppSessionManager.");
            }

            return session;
        }

        /// <summary>
        /// Ensures that the existing session is not expired prior to attempting to perform a potentially expensive operation.
        /// A check on this method forces at least some auth capabilities on the caller if they plan on performing long running operations.
        /// </summary>
        /// <param name="sessionId">The ID of the session to ensure.</param>
        /// <returns>A reference to the updated session instance, if available.</returns>
        public async Task<ApplicationSession> EnsureSessionAsync(Guid sessionId)
        {
            return await EnsureSessionAsync(sessionId, TimeSpan.Zero).ConfigureAwait(false);
        }

        /// <summary>
        /// Ensures that the existing session is not expired prior to attempting to perform a potentially expensive operation. Can also accommodate
        /// some future time of existence depending on what the operation needs.
        /// </summary>
        /// <param name="sessionId">The ID of the session to ensure.</param>
        /// <param name="remainingTime">The remaining time on the session (in the future) that is needed to make this request valid.</param>
        /// <returns>A reference to the updated session instance, if available.</returns>
        public async Task<ApplicationSession> EnsureSessionAsync(Guid sessionId, TimeSpan remainingTime)
        {
            ApplicationSession session = SafeGetSession(sessionId);
            if (!session.AccessTokenExpiry.HasValue)
            {
                return session;
            }
            if (session.AccessTokenExpiry.Value > DateTime.UtcNow.Add(remainingTime))
            {
                return session;
            }

            await _ensureSessionLock.WaitAsync().ConfigureAwait(false);
            
            try
            {
                //Avoid doing a token refresh on an already refreshed session if the first thread is waiting to disk
                session = SafeGetSession(sessionId);
                if (!session.AccessTokenExpiry.HasValue)
                    return session;
                if (session.AccessTokenExpiry.Value > DateTime.UtcNow.Add(remainingTime))
                    return session;

                return RefreshSessionAsync(sessionId).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            finally
            {			
		// Release the lock.
		_ensureSessionLock.Release();
            }
        }
    }

    [SqlTable("SimpleSessions")]
    [DataContract]
    class SimpleAppSession : ApplicationSession
    {
        #region Constructors
        /// <summary>
        /// Constructs a new instance of the SimpleAppSession type
        /// </summary>
        public SimpleAppSession()
            : this("n/a")
        { }

        /// <summary>
        /// Constructs a new instance of the SimpleAppSession type with the provided application name
        /// </summary>
        /// <param name="appName">The name to be assigned to the session's porperty</param>
        public SimpleAppSession(string appName)
        {
            AppName = appName;
        }
        #endregion
    }
}
