/*
 * Exposes the tenant and user details of the JobMessage stored in the logical call context under
 * "request", reading the context again on every access. The getters throw a plain Exception when
 * the message or its UserContext is missing. How strict each one is varies: identifiers reject
 * Guid.Empty, names reject blank text, roles reject an empty list, and the token-related values
 * are returned as stored. Language and CorrelationId never throw for a missing message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// Provides User Context to Resolver and InstrumentationUtility using the CallContext.LogicalGetData();
    /// NOTE: requires a bit of mast code to intercept a CallContext.LogicalSetData();
    /// </summary>
    public class WorkflowLogicalContextUserContextProvider : IUserContextProvider
    {
        /// <summary>
        /// Declare your LogicalDataKey using a public const string LogicalDataKey = "request"; in 'biz' code
        /// </summary>
        private const string LogicalDataKey = "request";

        private JobMessage Request
        {
            get
            {
                // Returns null when nothing is stored under the key, and the cast throws if the
                // stored object is not a JobMessage.
                return (JobMessage)CallContext.LogicalGetData(LogicalDataKey);
            }
        }

        /// <summary>
        /// Check to see if the user context is known.
        /// </summary>
        /// <returns>
        /// <value><c>true</c> if the user context is known; otherwise <c>false</c>.</value>
        /// </returns>
        public bool ContextIsKnown()
        {
            if (null == Request)
                return false;
            // Uses IsNullOrWhiteSpace, the same check as the UserName getter, so a context
            // reported as known always has a readable UserName.
            if (null == Request.UserContext || string.IsNullOrWhiteSpace(Request.UserContext.UserName))
                return false;
            return true;
        }

        /// <summary>
        /// Gets the tenant identity of the current client session.
        /// </summary>
        /// <exception cref="System.Exception">Tenant Unknown - Demand for tenant identity could not be satisfied.</exception>
        public string CurrentTenant
        {
            get
            {
                // Needs only the message, not its UserContext, so the tenant can be read for a
                // message that carries no user.
                if (null == Request)
                    throw new Exception("Tenant Unknown - Demand for tenant identity could not be satisfied.");
                if (string.IsNullOrWhiteSpace(Request.Tenant))
                    throw new Exception("Tenant Unknown - Demand for tenant identity could not be satisfied.");
                return Request.Tenant;
            }
        }

        /// <summary>
        /// Gets the name of the user for the current client session.
        /// </summary>
        /// <exception cref="System.Exception">Username Unknown - Demand for user name could not be satisfied.</exception>
        public string UserName
        {
            get
            {
                if (null == Request)
                    throw new Exception("UserName Unknown - Demand for user name could not be satisfied.");
                if (null == Request.UserContext)
                    throw new Exception("UserName Unknown - Demand for user name could not be satisfied.");
                if (string.IsNullOrWhiteSpace(Request.UserContext.UserName))
                    throw new Exception("UserName Unknown - Demand for user name could not be satisfied.");
                return Request.UserContext.UserName;
            }
        }

        /// <summary>
        /// Gets the user id for the current client session.
        /// </summary>
        /// <exception cref="System.Exception">UserId Unknown - Demand for user id could not be satisfied.</exception>
        public Guid UserId
        {
            get
            {
                if (null == Request)
                    throw new Exception("UserId Unknown - Demand for user id could not be satisfied.");
                if (null == Request.UserContext)
                    throw new Exception("UserId Unknown - Demand for user id could not be satisfied.");
                // Guid.Empty is treated as no user id, the same as a missing value.
                if (Guid.Empty == Request.UserContext.UserId)
                    throw new Exception("UserId Unknown - Demand for user id could not be satisfied.");
                return Request.UserContext.UserId;
            }
        }

        /// <summary>
        /// Gets the user roles for the current client session.
        /// </summary>
        /// <exception cref="System.Exception">UserRoles Unknown - Demand for user roles could not be satisfied.</exception>
        public List<Guid> UserRoles
        {
            get
            {
                if (null == Request)
                    throw new Exception("UserRoles Unknown - Demand for user roles could not be satisfied.");
                if (null == Request.UserContext)
                    throw new Exception("UserRoles Unknown - Demand for user roles could not be satisfied.");
                // An empty role list counts as unknown, so code that reads the roles must handle a
                // throw as well as a list.
                if (null == Request.UserContext.UserRoles || Request.UserContext.UserRoles.Count == 0)
                    throw new Exception("UserRoles Unknown - Demand for user roles could not be satisfied.");
                // Returns the message's own list, so any change by a caller is visible to later
                // readers of the same context.
                return Request.UserContext.UserRoles;
            }
        }

        /// <summary>
        /// Gets the language for the concurrent client.
        /// </summary>
        public string Language
        {
            get
            {
                // Falls back to "en" when there is no message, no user context or an empty user
                // id. Otherwise it returns the stored Language, which may be null or empty.
                if (null == Request || null == Request.UserContext || Guid.Empty == Request.UserContext.UserId)
                    return "en";
                return Request.UserContext.Language;
            }
        }

        /// <summary>
        /// Determines if the concurrent client has a specific role.
        /// </summary>
        /// <param name="roleId">Id of role requested.</param>
        /// <exception cref="System.Exception">UserRoles Unknown - Demand for user roles could not be satisfied.</exception>
        public bool IsUserInRole(Guid roleId)
        {
            // Goes through the UserRoles getter, so a user with no roles makes this throw instead
            // of returning false.
            return UserRoles.Contains(roleId);
        }

        /// <summary>
        /// Gets the session identifier for the current user token.
        /// </summary>
        /// <exception cref="System.Exception">SessionId Unknown - Demand for session id could not be satisfied.</exception>
        public Guid SessionId
        {
            get
            {
                if (null == Request)
                    throw new Exception("SessionId Unknown - Demand for session id could not be satisfied.");
                if (null == Request.UserContext)
                    throw new Exception("SessionId Unknown - Demand for session id could not be satisfied.");
                if (Guid.Empty == Request.UserContext.SessionId)
                    throw new Exception("SessionId Unknown - Demand for session id could not be satisfied.");
                return Request.UserContext.SessionId;
            }
        }

        /// <summary>
        /// Gets the unique correlation id for this specific session/user.
        /// </summary>
        public string CorrelationId
        {
            get
            {
                // Comes from InstrumentationUtility rather than from the message, so it does not
                // depend on the call context holding a request.
                return InstrumentationUtility.GetCorrelationId();
            }
        }

        /// <summary>
        /// Gets the refresh token for the current user token.
        /// </summary>
        /// <exception cref="System.Exception">RefreshToken Unknown - Demand for refresh token could not be satisfied.</exception>
        public string RefreshToken
        {
            get
            {
                if (null == Request)
                    throw new Exception("RefreshToken Unknown - Demand for refresh token could not be satisfied.");
                if (null == Request.UserContext)
                    throw new Exception("RefreshToken Unknown - Demand for refresh token could not be satisfied.");
                // No emptiness check is made here, so a null or empty refresh token is returned as
                // is.
                return Request.UserContext.RefreshToken;
            }
        }

        /// <summary>
        /// Gets the clientId for the current user token.
        /// </summary>
        /// <exception cref="System.Exception">ClientId Unknown - Demand for client id could not be satisfied. (missing Request) OR ClientId Unknown - Demand for client id could not be satisfied. (missing Request.UserContext)</exception>
        public string ClientId
        {
            get
            {
                if (null == Request)
                {
                    throw new Exception("ClientId Unknown - Demand for client id could not be satisfied. (missing Request)");
                }
                if (null == Request.UserContext)
                {
                    throw new Exception("ClientId Unknown - Demand for client id could not be satisfied. (missing Request.UserContext)");
                }
                // Returned as stored, with no check for null or empty.
                return Request.UserContext.ClientId;
            }
        }
        /// <summary>
        /// Gets the access token for the current user, for making calls to cloud services where impersonation needs to happen.
        /// </summary>
        /// <exception cref="System.Exception">AccessToken Unknown - Demand for AccessToken could not be satisfied. (missing Request) OR AccessToken Unknown - Demand for AccessToken could not be satisfied. (missing Request.UserContext)</exception>
        public string AccessToken
        {
            get
            {
                if (null == Request)
                {
                    throw new Exception("AccessToken Unknown - Demand for AccessToken could not be satisfied. (missing Request)");
                }
                if (null == Request.UserContext)
                {
                    throw new Exception("AccessToken Unknown - Demand for AccessToken could not be satisfied. (missing Request.UserContext)");
                }
                // Returned as stored, with no check for null, empty or expiry.
                return Request.UserContext.AccessToken;
            }
        }
        /// <summary>
        /// Gets the expiration date for the current user access token.
        /// </summary>
        /// <exception cref="System.Exception">AccessTokenExpiryUtc Unknown - Demand for AccessTokenExpiryUtc could not be satisfied. (missing Request) OR AccessTokenExpiryUtc Unknown - Demand for AccessTokenExpiryUtc could not be satisfied. (missing Request.UserContext)</exception>
        public DateTime AccessTokenExpiryUtc
        {
            get
            {
                if (null == Request)
                {
                    throw new Exception("AccessTokenExpiryUtc Unknown - Demand for AccessTokenExpiryUtc could not be satisfied. (missing Request)");
                }
                if (null == Request.UserContext)
                {
                    throw new Exception("AccessTokenExpiryUtc Unknown - Demand for AccessTokenExpiryUtc could not be satisfied. (missing Request.UserContext)");
                }
                // Returned as stored; a user context that never set it yields default(DateTime).
                return Request.UserContext.AccessTokenExpiryUtc;
            }
        }
    }
}
