/*
 * Reads the tenant from the first claim of type "tenancy" on the current thread's principal. Each
 * member repeats the lookup, so the result follows whatever principal the thread holds at the
 * moment of the call. A principal that is not a ClaimsPrincipal counts as having no tenant.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// Provides Tenant to Resolver using Claims property (see System.Security.Claims)
    /// </summary>
    public class ClaimsTenantProvider : ITenantProvider
    {
        /// <summary>
        /// Check to see if the tenant identity is known.
        /// </summary>
        /// <returns>
        /// <value><c>true</c> if the tenant identity is known; otherwise <c>false</c>.</value>
        /// </returns>
        public bool TenantIsKnown()
        {
            var pr = Thread.CurrentPrincipal as ClaimsPrincipal;
            if (null == pr)
                return false;
            // The claim type is compared exactly and case-sensitively. A claim whose value is
            // empty still counts as known, and CurrentTenant returns that empty value.
            var claim = pr.Claims.FirstOrDefault(c => c.Type == "tenancy");
            if (null == claim)
                return false;
            return true;
        }

        /// <summary>
        /// Gets the tenant identity of the current client session.
        /// </summary>
        /// <exception cref="System.Exception">Tenant Unknown - Demand for tenant identity claim could not be satisfied.</exception>
        public string CurrentTenant
        {
            get
            {
                var pr = Thread.CurrentPrincipal as ClaimsPrincipal;
                if (null == pr)
                    throw new Exception("Tenant Unknown - Demand for tenant identity claim could not be satisfied.");
                var claim = pr.Claims.FirstOrDefault(c => c.Type == "tenancy");
                if (null == claim)
                    throw new Exception("Tenant Unknown - Demand for tenant identity claim could not be satisfied.");
                // When several "tenancy" claims exist, only the first one in enumeration order is
                // used.
                return claim.Value;
            }
        }
    }
}
