/*
 * Gets the tenant from a JobMessage that the workflow stores in the logical call context under the
 * key "request". That context flows with the logical call into async continuations. Nothing is
 * cached, so each member reads the call context again and reflects whatever the current logical
 * call holds. TenantIsKnown and CurrentTenant apply the same tests, so a true result means the
 * getter will not throw for that same context.
 */
using System;
using System.Runtime.Remoting.Messaging;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// Provides Tenant to Resolver using CallContext.LogicalGetData();
    /// </summary>
    public class WorkFlowLogicalContextTenantProvider : ITenantProvider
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
        /// Check to see if the tenant identity is known.
        /// </summary>
        /// <returns>
        /// <value><c>true</c> if the tenant identity is known; otherwise <c>false</c>.</value>
        /// </returns>
        public bool TenantIsKnown()
        {
            if (null == Request)
                return false;
            // A tenant that is empty or only whitespace counts as unknown.
            if (string.IsNullOrWhiteSpace(Request.Tenant))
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
                if (null == Request)
                    throw new Exception("Tenant Unknown - Demand for tenant identity could not be satisfied.");
                if (string.IsNullOrWhiteSpace(Request.Tenant))
                    throw new Exception("Tenant Unknown - Demand for tenant identity could not be satisfied.");
                return Request.Tenant;
            }
        }
    }
}
