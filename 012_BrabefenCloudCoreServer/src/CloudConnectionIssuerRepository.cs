using System;
using System.Linq;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server
{
    public class CloudConnectionIssuerRepository : ICloudConnectionIssuerRepository
    {
        private IEntityRepository<CloudConnectionIssuer> _issuers;

        public CloudConnectionIssuerRepository(IEntityRepository<CloudConnectionIssuer> issuers)
        {
            _issuers = issuers;
        }

        /// <summary>
        /// Finds a cloud connection issuer by name, as Users and Tenants can have an issuer with the same name
        /// tenantLevel indicates of the issuer was created at the tenant level or the user level
        /// (tenantLevel = false will indicate the issuer was created at the user level)
        /// </summary>
        public ICloudConnectionIssuer FindIssuerByName(string issuerName, bool tenantLevel = false)
        {
            var results = _issuers.FindWhere(FilterBuilder.IsEqual("Name", issuerName + (tenantLevel ? "-Tenant" : string.Empty)));
            return results.FirstOrDefault();
        }

        public ICloudConnectionIssuer FindIssuerById(Guid issuerId)
        {
            var results = _issuers.FindWhere(FilterBuilder.IsEqual("Id", issuerId));
            return results.FirstOrDefault();
        }

        public ICloudConnectionIssuer AddIssuer(ICloudConnectionIssuer issuer)
        {
            var _issuer = issuer as CloudConnectionIssuer;
            return _issuers.Add(_issuer);
        }

        public void UpdateIssuer(ICloudConnectionIssuer issuer)
        {
            var _issuer = issuer as CloudConnectionIssuer;
            _issuers.Update(_issuer);
        }
    }
}
