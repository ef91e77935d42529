/*
 * Reports the tenant string given to the constructor, and always says a tenant is known, even when
 * that string is null or empty.
 */
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    public class FauxTenantProvider : ITenantProvider
    {
        private string _yourTenancy;
        public FauxTenantProvider(string tenancy)
        {
            _yourTenancy = tenancy;
        }

        public bool TenantIsKnown()
        {
            return true;
        }

        public string CurrentTenant
        {
            get
            {
                return _yourTenancy;
            }
        }
    }
}
