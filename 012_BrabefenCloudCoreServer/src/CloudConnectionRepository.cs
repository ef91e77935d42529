/*
 * Stores and queries cloud connections through an IEntityRepository<CloudConnection>, turning each
 * request into FilterBuilder expressions that are passed to FindWhere. Query methods combine
 * optional Inactive and Incomplete exclusions with an Owner match, and the shared variants also
 * add a Tenant match and one SharedWith match per role id; results are cast to ICloudConnection
 * lists. Write methods accept any ICloudConnection, use it directly when it is already a
 * CloudConnection, and otherwise copy it through MapConnection before Add, Update or Delete.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brabefen.Cloud.Core.Server
{
    public class CloudConnectionRepository : ICloudConnectionRepository
    {
        /// <summary>
        /// Every read and write in this class goes through this store.
        /// </summary>
        private IEntityRepository<CloudConnection> _connections;

        public CloudConnectionRepository(IEntityRepository<CloudConnection> connections)
        {
            _connections = connections;
        }

        /// <summary>
        /// Finds a cloud connection by name, does NOT filter visible connections
        /// </summary>
        /// <param name="connectionName">The name of the cloud connection</param>
        public ICloudConnection FindConnectionByName(string connectionName)
        {
            // FirstOrDefault yields null when no connection has the name; if several match, the
            // one returned depends on the order FindWhere yields them.
            return _connections.FindWhere(FilterBuilder.IsEqual("Name", connectionName)).FirstOrDefault();
        }

        /// <summary>
        /// Finds a cloud connection by id, does NOT filter visible connections
        /// </summary>
        /// <param name="connectionId">The Guid of the cloud connection</param>
        public ICloudConnection FindConnectionById(Guid connectionId)
        {
            return _connections.FindWhere(FilterBuilder.IsEqual("Id", connectionId)).FirstOrDefault();
        }

        /// <summary>
        /// Returns all cloud connections
        /// </summary>
        public List<ICloudConnection> GetAllConnections(bool includeInactive = false, bool includeIncomplete = false)
        {
            // Each flag that is false adds one exclusion; with both flags true, filter stays null
            // and is handed to FindWhere as is.
            IFilterExpression filter = null;
            IFilterExpression notIncomplete = null;
            if (!includeInactive)
            {
                filter = FilterBuilder.IsNotEqual("Inactive", true);
            }
            if (!includeIncomplete)
            {
                notIncomplete = FilterBuilder.IsNotEqual("Incomplete", true);
            }
            // Only non-null parts are joined. For example, with includeInactive false and
            // includeIncomplete true, notIncomplete is null, so neither branch runs and filter
            // remains the Inactive exclusion alone.
            if (filter == null)
                filter = notIncomplete;
            else if (filter != null && notIncomplete != null)
                filter = FilterBuilder.And(filter, notIncomplete);

            return _connections.FindWhere(filter).Cast<ICloudConnection>().ToList();
        }

        /// <summary>
        /// Returns all cloud connections owned by the specified user
        /// </summary>
        /// <param name="userName">The name of the cloud connection owner</param>
        public List<ICloudConnection> GetUserConnections(string userName, bool includeInactive = false, bool includeIncomplete = false)
        {
            IFilterExpression filter = null;
            IFilterExpression notIncomplete = null;
            if (!includeInactive)
            {
                filter = FilterBuilder.IsNotEqual("Inactive", true);
            }
            if (!includeIncomplete)
            {
                notIncomplete = FilterBuilder.IsNotEqual("Incomplete", true);
            }
            // The Owner match is always present; the four branches cover each combination of the
            // two optional exclusions so And never receives a null part.
            var owner = FilterBuilder.IsEqual("Owner", userName);
            if (filter != null && notIncomplete != null)
                filter = FilterBuilder.And(owner, filter, notIncomplete);
            else if (filter != null)
                filter = FilterBuilder.And(owner, filter);
            else if (notIncomplete != null)
                filter = FilterBuilder.And(owner, notIncomplete);
            else
                filter = owner;

            return _connections.FindWhere(filter).Cast<ICloudConnection>().ToList();
        }

        public List<ICloudConnection> GetUserConnectionsIncludeShared(string userName, string tenant, List<Guid> userRoles, bool includeInactive = false, bool includeIncomplete = false)
        {
            IFilterExpression filter = null;
            IFilterExpression notIncomplete = null;
            if (!includeInactive)
            {
                filter = FilterBuilder.IsNotEqual("Inactive", true);
            }
            if (!includeIncomplete)
            {
                notIncomplete = FilterBuilder.IsNotEqual("Incomplete", true);
            }
            var owner = FilterBuilder.IsEqual("Owner", userName);

            var tenantMatch = FilterBuilder.IsEqual("Tenant", tenant);

            // One IsLike term is built per role id, compared against SharedWith using the Guid's
            // string form.
            List<IFilterExpression> sharedFilters = new List<IFilterExpression>();

            if (userRoles != null && userRoles.Count > 0)
            {
                foreach (Guid roleId in userRoles)
                {
                    IFilterExpression roleFilter = FilterBuilder.IsLike("SharedWith", roleId.ToString());
                    sharedFilters.Add(roleFilter);
                }
            }

            if (sharedFilters.Count > 0)
            {
                // The owner match is widened to an Or with every role term, so a connection
                // qualifies by ownership or by being shared with any listed role; with no roles it
                // stays a plain Owner match.
                owner = FilterBuilder.Or(owner, owner, sharedFilters.ToArray());
            }

            IFilterExpression ownerOrShared = null;

            // Tenant and the exclusions are combined first, and owner-or-shared is joined at the
            // end, giving (Tenant AND exclusions) AND (Owner OR roles), so a shared connection
            // from another tenant is not returned.
            if (filter != null && notIncomplete != null)
                ownerOrShared = FilterBuilder.And(tenantMatch, filter, notIncomplete);
            else if (filter != null)
                ownerOrShared = FilterBuilder.And(tenantMatch, filter);
            else if (notIncomplete != null)
                ownerOrShared = FilterBuilder.And(tenantMatch, notIncomplete);
            else
                ownerOrShared = tenantMatch;

            ownerOrShared = FilterBuilder.And(ownerOrShared, owner);

            return _connections.FindWhere(ownerOrShared).Cast<ICloudConnection>().ToList();
        }

        /// <summary>
        /// Returns a collection of cloud connections owned by the user and meet the filter criteria
        /// </summary>
        /// <param name="userName">The name of the connection owner</param>
        /// <param name="filter">Fluent filter to build criteria</param>
        public List<ICloudConnection> GetUserConnections(string userName, IQueryOptions filter = null)
        {
            // The caller's query options are kept and narrowed to this owner before the lookup.
            var userFilter = GetQueryOptionsWithUser(userName, filter);
            return _connections.FindWhere(userFilter).Cast<ICloudConnection>().ToList();
        }

        public List<ICloudConnection> GetUserConnectionsIncludeShared(string userName, string tenant, List<Guid> userRoles, IQueryOptions filter = null)
        {
            var userFilter = FilterBuilder.QueryOptions(filter);

            List<IFilterExpression> sharedFilters = new List<IFilterExpression>();

            if (userRoles != null && userRoles.Count > 0)
            {
                foreach (Guid roleId in userRoles)
                {
                    IFilterExpression roleFilter = FilterBuilder.IsLike("SharedWith", roleId.ToString());
                    sharedFilters.Add(roleFilter);
                }
            }

            var owner = FilterBuilder.IsEqual("Owner", userName);
            // This mirrors the flag-based overload but starts from the caller's Where: with roles
            // it becomes Where AND (Owner OR roles), without roles Where AND Owner, and a null
            // Where is replaced rather than joined.
            if (sharedFilters.Count > 0)
            {
                if (userFilter.Where != null)
                {
                    var of = FilterBuilder.Or(owner, owner, sharedFilters.ToArray());
                    userFilter.Where = FilterBuilder.And(userFilter.Where, of);
                }
                else
                {
                    userFilter.Where = FilterBuilder.Or(owner, owner, sharedFilters.ToArray());
                }
            }
            else
            {
                if (userFilter.Where != null)
                    userFilter.Where = FilterBuilder.And(userFilter.Where, owner);
                else
                    userFilter.Where = FilterBuilder.IsEqual("Owner", userName);
            }

            // Tenant is applied last whatever branch ran; every branch above assigns Where, so it
            // is non-null here.
            userFilter.Where = FilterBuilder.And(userFilter.Where, FilterBuilder.IsEqual("Tenant", tenant));

            return _connections.FindWhere(userFilter).Cast<ICloudConnection>().ToList();
        }

        /// <summary>
        /// Add the specified connection to the connection store
        /// </summary>
        /// <param name="cn">The connection to insert</param>
        public ICloudConnection AddConnection(ICloudConnection cn)
        {
            // The as-cast gives null for any other ICloudConnection implementation, which is then
            // copied into a CloudConnection; a null cn stays null because MapConnection returns
            // null for it.
            var _cn = cn as CloudConnection;
            if (_cn == null)
                _cn = MapConnection(cn);
            return _connections.Add(_cn);
        }

        /// <summary>
        /// Updates the specified cloud connection
        /// </summary>
        public void UpdateConnection(ICloudConnection cn)
        {
            // Same conversion as AddConnection, so callers may pass any implementation.
            var connection = cn as CloudConnection;
            if (connection == null)
                connection = MapConnection(cn);
            _connections.Update(connection);
        }

        /// <summary>
        /// Deletes the specified cloud connection
        /// </summary>
        public void DeleteConnection(ICloudConnection cn)
        {
            // Same conversion as AddConnection before the store deletes the entity.
            var connection = cn as CloudConnection;
            if (connection == null)
                connection = MapConnection(cn);
            _connections.Delete(connection);
        }

        /// <summary>
        /// Modifies the query options to include a current user filter
        /// </summary>
        /// <param name="userName">The username of the cloud connection owner</param>
        /// <param name="filter">Fluent filter to build criteria</param>
        private IQueryOptions GetQueryOptionsWithUser(string userName, IQueryOptions filter = null)
        {
            // For example, options whose Where is Name == "x" become And(Name == "x", Owner ==
            // userName); null options or a null Where leave only the Owner match.
            var userFilter = FilterBuilder.QueryOptions(filter);
            if (userFilter.Where != null)
            {
                userFilter.Where = FilterBuilder.And(userFilter.Where, FilterBuilder.IsEqual("Owner", userName));
            }
            else
                userFilter.Where = FilterBuilder.IsEqual("Owner", userName);

            return userFilter;
        }

        private CloudConnection MapConnection(ICloudConnection cn)
        {
            if (cn == null)
                return null;

            // Every listed interface property is assigned one to one; SharedWith is not a settable
            // member here and is rebuilt below.
            var _cn = new CloudConnection()
            {
                AccessToken = cn.AccessToken,
                Created = cn.Created,
                ExpiryDate = cn.ExpiryDate,
                Id = cn.Id,
                Inactive = cn.Inactive,
                Incomplete = cn.Incomplete,
                IsExpired = cn.IsExpired,
                Issuer = cn.Issuer,
                LastModified = cn.LastModified,
                Name = cn.Name,
                Note = cn.Note,
                Owner = cn.Owner,
                Platform = cn.Platform,
                Properties = cn.Properties,
                RefreshToken = cn.RefreshToken,
                ResourceUri = cn.ResourceUri,
                SharedConnection = cn.SharedConnection,
                Tenant = cn.Tenant,
                TenantScoped = cn.TenantScoped
            };
            // Each shared role id is added through AddSharedRole; a null SharedWith on the source
            // makes this foreach throw a NullReferenceException.
            foreach (var id in cn.SharedWith)
            {
                _cn.AddSharedRole(id);
            }
            return _cn;
        }
    }
}
