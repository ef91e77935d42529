using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.FileStorage.Azure.Interfaces;
using Newtonsoft.Json.Linq;

namespace Brabefen.Cloud.FileStorage.Azure
{
    /// <summary>Finds a tenant's storage account at the tenant service (catalogue name "TenantService"), signed in as the service's app.</summary>
    public class TenancyStorageResolver : ITenancyStorageResolver
    {
        private readonly IServiceCatalogProvider _catalog;
        private readonly IRequestHandler _handler;
        private readonly IRetryPolicy _retry;

        public TenancyStorageResolver(IServiceCatalogProvider serviceCatalogProvider, IAuthenticationServiceClient authClient, IRetryFactory retryFactory)
        {
            _catalog = serviceCatalogProvider;
            _handler = new TokenAwareRequestHandler(authClient);
            _retry = retryFactory.GetRetryPolicy("TenancyStorageResolver", 3, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3));
        }

        public async Task<string> GetStorageAccountFromTenantAsync(string tenantName, CancellationToken cancellationToken)
        {
            var root = _catalog.GetService("TenantService").Url.TrimEnd('/');
            var request = new Request(new Uri(root + "/api/v1.0/Tenants('" + Uri.EscapeDataString(tenantName) + "')")) { Method = HttpMethod.Get };
            var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
            response.ThrowOnError();
            return (string)JObject.Parse(response.ContentString)["StorageAccount"];
        }
    }
}
