/*
 * Supplies the current tenant from the "tenancy" claim of the identity in a cookie validation
 * context. CurrentTenant demands the claim and throws when the identity or the claim is missing.
 * TenantIsKnown performs the same lookup without throwing, so callers can check first.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Microsoft.Owin.Security.Cookies;
using System;
using System.Linq;
using System.Security.Claims;

namespace Brabefen.Cloud.Core.Identity.Utilities
{
    public class CookieIdentityTenantProvider : ITenantProvider
    {
        private CookieValidateIdentityContext _context;

        public CookieIdentityTenantProvider(CookieValidateIdentityContext context)
        {
            Guard.ArgumentNotNull(context, "context");
            _context = context;
        }

        public string CurrentTenant {
            get
            {
                // Passing true makes a missing identity throw instead of returning null.
                var claimsIdentity = GetClaimsIdentity(true);
                var claim = GetTenancyClaim(claimsIdentity);
                if (claim == null)
                    throw new Exception("Tenant Unknown - Demand for tenant identity claim could not be satisfied.");
                else return claim.Value;
            }
        }

        public bool TenantIsKnown()
        {
            bool tenantIsKnown = true;
            var claimsIdentity = GetClaimsIdentity(false);
            // Because of short-circuit evaluation, the claim is looked up only when the identity
            // is not null.
            if (claimsIdentity == null || GetTenancyClaim(claimsIdentity) == null)
                tenantIsKnown =  false;

            return tenantIsKnown;
        }

        private ClaimsIdentity GetClaimsIdentity(bool throwOnError)
        {
            var identity = _context.Identity;
            if (identity == null && throwOnError)
                throw new Exception("Tenant Unknown - Identity not found.");
            return identity;
        }

        private Claim GetTenancyClaim(ClaimsIdentity identity)
        {
            // Only the first tenancy claim is used when there are several.
            return identity.Claims.FirstOrDefault(c => c.Type == "tenancy");
        }
    }
}
