namespace Brabefen.Cloud.Core.Server
{
	using System.Collections.Generic;
	using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
	using System;
	using Interfaces.Utilities;

    /// <summary>
    /// Cloud Connection access class.  This class should be used as the gateway for all 
    /// operations involving saved cloud connections.
    /// </summary>
    public class CloudConnectionManager : ICloudConnectionManager, ICloudConnectionRepository, ICloudConnectionIssuerRepository
    {
        private ICloudConnectionIssuerRepository _issuerManager;
        private ICloudConnectionRepository _connectionManager;
        private ICoreServiceFactory _factory;
        /// <summary>
        /// Constructor for the Cloud Connection manager class.
        /// This is the class responsible for all access and manipulation of saved cloud connections.
        /// </summary>
        public CloudConnectionManager(ICoreServiceFactory factory)
        {
            _issuerManager = new CloudConnectionIssuerRepository(factory.GetRepository<CloudConnectionIssuer>("core"));
            _connectionManager = new CloudConnectionRepository(factory.GetRepository<CloudConnection>());
            _factory = factory;
        }
        /// <summary>
        /// Constructor for the Cloud Connection manager class.
        /// </summary>
        /// <param name="issuerManager">Connection Issuer repository (or login provider repository)</param>
        /// <param name="connectionManager">Connection repository (and Validation provider repository)</param>
        public CloudConnectionManager(ICoreServiceFactory factory, ICloudConnectionIssuerRepository issuerManager, ICloudConnectionRepository connectionManager)
        {
            Guard.ArgumentNotNull(issuerManager, nameof(issuerManager));
            Guard.ArgumentNotNull(connectionManager, nameof(connectionManager));
            _issuerManager = issuerManager;
            _connectionManager = connectionManager;
            _factory = factory;
        }

        #region ICloudConnectionIssuerRepository Implementation

        /// <summary>
        /// Find locally defined login providers defined by the issuer repository.
        /// </summary>
        /// <param name="issuerName">Name of the issuer</param>
        /// <param name="tenantLevel">True if found in database tenant level repository, false or not existing if stored in application config (or non-existing).False if found in a client agent repository.</param>
        /// <returns>Reference to the ICloudConnectionIssuer interface, or null</returns>
        public ICloudConnectionIssuer FindIssuerByName(string issuerName, bool tenantLevel = false)
        {
            return _issuerManager.FindIssuerByName(issuerName, tenantLevel);
        }

        /// <summary>
        /// Returns the ICloudConnectionIssuer object that matches the argument
        /// </summary>
        /// <param name="issuerId">Unique Identifier for the login provider</param>
        /// <returns>The ICloudConnectionIssuer object that matches the argument</returns>
        public ICloudConnectionIssuer FindIssuerById(Guid issuerId)
        {
            return _issuerManager.FindIssuerById(issuerId);
        }

        /// <summary>
        /// Adds a new connection issuer (provider) to the saved repository.  When using Md3 tenant repository implementations, 
        /// the query must be limited to a single tenancy.  In addition, the parameter should be of the database tenant-defined class, referenced 
        /// as a variable of interface ICloudConnectionIssuer.
        /// </summary>
        /// <param name="issuer">Login issuer (provider) object</param>
        /// <returns>New provider object</returns>
        public ICloudConnectionIssuer AddIssuer(ICloudConnectionIssuer issuer)
        {
            return _issuerManager.AddIssuer(issuer);
        }

        /// <summary>
        /// Updates an existing connection issuer.
        /// </summary>
        /// <param name="issuer">The issuer (provider) to update</param>
        public void UpdateIssuer(ICloudConnectionIssuer issuer)
        {
            _issuerManager.UpdateIssuer(issuer);
        }
        #endregion
        #region ICloudConnectionRepository Implementation

        /// <summary>
        /// Returns the connection by name.
        /// </summary>
        /// <param name="connectionName">Name of the connection.</param>
        /// <returns>ICloudConnection.</returns>
        public ICloudConnection FindConnectionByName(string connectionName)
        {
            return _connectionManager.FindConnectionByName(connectionName);
        }


        /// <summary>
        /// Returns the connection
        /// </summary>
        /// <param name="connectionId">Unique identifier of the connection</param>
        /// <returns>The ICloudConnection interface reference</returns>
        public ICloudConnection FindConnectionById(Guid connectionId)
        {
            return _connectionManager.FindConnectionById(connectionId);
        }

        /// <summary>
        /// Returns all cloud connections for admin only (includes all users)
        /// NOTE: Tenant cloud connection repositories must use includeInactive and includeIncomplete 
        /// to return all connections for this scenario.  Additionally, tenant cloud connection repository 
        /// implementations must never use the users name for this implementation.
        /// </summary>
        /// <returns></returns>
        public List<ICloudConnection> GetAllConnections(bool includeInactive= false, bool includeIncomplete = false)
        {
            return _connectionManager.GetAllConnections(includeInactive, includeIncomplete);
        }

        /// <summary>
        /// Returns a List of ICloudConnection interface references that match the current login name.
        /// </summary>
        /// <param name="userName">Name of the login user.</param>
        /// <returns>List of saved cloud connection objects.</returns>
        public List<ICloudConnection> GetUserConnections(string userName, bool includeInactive = false, bool includeIncomplete = false)
        {
            return _connectionManager.GetUserConnections(userName, includeInactive, includeIncomplete);
            }

        /// <summary>
        /// Gets the user connections includes those conections that are shared.
        /// </summary>
        /// <param name="userName">Name of the login user.</param>
        /// <param name="tenant">The tenant name.</param>
        /// <param name="userRoles">The list of user roles.</param>
        /// <param name="includeInactive">if set to <c>true</c> [include inactive].</param>
        /// <param name="includeIncomplete">if set to <c>true</c> [include incomplete].</param>
        /// <returns>System.Collections.Generic.List&lt;ICloudConnection&gt;.</returns>
        public List<ICloudConnection> GetUserConnectionsIncludeShared(string userName, string tenant, List<Guid> userRoles, bool includeInactive = false, bool includeIncomplete = false)
        {
            return _connectionManager.GetUserConnectionsIncludeShared(userName, tenant, userRoles, includeInactive, includeIncomplete);
        }

        /// <summary>
        /// Gets the user connections.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="filter">The filter.</param>
        /// <returns>System.Collections.Generic.List&lt;ICloudConnection&gt;.</returns>
        public List<ICloudConnection> GetUserConnections(string userName, IQueryOptions filter = null)
        {
            return _connectionManager.GetUserConnections(userName, filter);
        }

        /// <summary>
        /// Gets the user connections include shared.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="tenant">The tenant.</param>
        /// <param name="userRoles">The user roles.</param>
        /// <param name="filter">The filter.</param>
        /// <returns>System.Collections.Generic.List&lt;ICloudConnection&gt;.</returns>
        public List<ICloudConnection> GetUserConnectionsIncludeShared(string userName, string tenant, List<Guid> userRoles, IQueryOptions filter = null)
        {
            return _connectionManager.GetUserConnectionsIncludeShared(userName, tenant, userRoles, filter);
        }

        /// <summary>
        /// Registers a new saved cloud connection.
        /// </summary>
        /// <param name="cn">The new saved connection.</param>
        /// <returns>New ICloudConnection object.</returns>
        public ICloudConnection AddConnection(ICloudConnection cn)
        {
            return _connectionManager.AddConnection(cn);
        }

        /// <summary>
        /// Updates an existing cloud cConnection.
        /// </summary>
        /// <param name="cn">The cloud connection to update.</param>
        public void UpdateConnection(ICloudConnection cn)
        {
            _connectionManager.UpdateConnection(cn);
        }

        /// <summary>
        /// Deletes the connection.
        /// </summary>
        /// <param name="cn">The CN.</param>
        public void DeleteConnection(ICloudConnection cn)
        {
            _connectionManager.DeleteConnection(cn);
        }
        #endregion
    }
}
