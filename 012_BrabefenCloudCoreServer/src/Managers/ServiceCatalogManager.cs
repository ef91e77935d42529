/*
 * Serves service catalog entries and attaches each entry's incidents, pairing the two by matching
 * an incident's ServiceName to the entry's Name. Both repositories are obtained once, from the
 * "core" key, when the manager is built, and every call reuses them. Lookups by name, app id and
 * version return null when nothing matches, and all methods finish synchronously behind completed
 * tasks.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Server.Managers
{
    public class ServiceCatalogManager
    {
        private IEntityRepository<ServiceCatalog> _serviceCatalogRepos;
        private IEntityRepository<ServiceIncident> _serviceIncidentRepos;
        public ServiceCatalogManager(ICoreServiceFactory coreFactory)
        {
            Guard.ArgumentNotNull(coreFactory, "coreFactory");
            this._serviceCatalogRepos = coreFactory.GetRepository<ServiceCatalog>("core");
            this._serviceIncidentRepos = coreFactory.GetRepository<ServiceIncident>("core");
        }

        public Task<IEnumerable<ServiceCatalog>> GetAsync(bool includeIncidents = true)
        {
            var services = this._serviceCatalogRepos.FindWhere(FilterBuilder.FindAll);

            // Incident loading is skipped entirely when includeIncidents is false, and each
            // entry's Incidents stays as the repository returned it.
            if (services != null & includeIncidents)
            {
                foreach (var item in services)
                {
                    // One incident query runs per catalog entry, so ten services cost ten extra
                    // repository calls.
                    var incidentsFilter = FilterBuilder.IsEqual("ServiceName", item.Name);
                    item.Incidents = (List<ServiceIncident>)this._serviceIncidentRepos.FindWhere(incidentsFilter);
                }
            }

            return Task.FromResult(services);
        }

        public Task<ServiceCatalog> GetAsync(string key)
        {
            var filter = FilterBuilder.IsEqual("Name", key);
            var item = this._serviceCatalogRepos.FindWhere(filter).FirstOrDefault();
            // When no entry has this name, null is returned before any incident query is made.
            if (item == null)
            {
                return Task.FromResult<ServiceCatalog>(null);
            }
            var incidentsFilter = FilterBuilder.IsEqual("ServiceName", item.Name);
            item.Incidents = (List<ServiceIncident>)this._serviceIncidentRepos.FindWhere(incidentsFilter);
            return Task.FromResult(item);
        }

        /// <summary>
        /// Fetches a single service matching the provided app id and version, or null if no match is found
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="appVersion"></param>
        /// <returns></returns>
        public Task<ServiceCatalog> FindServiceByAppIdAndVersion(string appId, string appVersion)
        {
            var appIdEqual = FilterBuilder.IsEqual("AppId", appId);
            var appVersionEqual = FilterBuilder.IsEqual("AppVersion", appVersion);
            // Only entries whose Type is "app" qualify, so a non-app entry with the same AppId and
            // AppVersion is never returned.
            var serviceTypeEqual = FilterBuilder.IsEqual("Type", "app");
            var filter = FilterBuilder.And(appIdEqual, appVersionEqual, serviceTypeEqual);

            // With several matches, the first one the repository yields wins.
            var item = this._serviceCatalogRepos.FindWhere(filter).FirstOrDefault();

            return Task.FromResult(item);
        }

        public Task<ServiceCatalog> UpdateAsync(ServiceCatalog service)
        {
            var updatedService = this._serviceCatalogRepos.Update(service);

            return Task.FromResult(updatedService);
        }

        /// <summary>
        /// Fetches all services matching the provided App ID.
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public Task<List<ServiceCatalog>> FindServicesByAppId(string appId)
        {
            var appIdEqual = FilterBuilder.IsEqual("AppId", appId);

            // Unlike the lookup above, no Type condition applies here, and ToList materializes the
            // matches before the task is returned.
            return Task.FromResult(this._serviceCatalogRepos.FindWhere(appIdEqual).ToList());
        }
    }
}
