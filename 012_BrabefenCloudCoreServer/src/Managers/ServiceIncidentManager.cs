/*
 * Reads, creates, updates and deletes service incidents through one repository that the factory
 * supplies under the "core" key at construction. Lookups filter on Id or ServiceName. Get is the
 * only synchronous member, and every other method wraps its repository result in a completed task.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Server.Managers
{
    public class ServiceIncidentManager
    {
        private IEntityRepository<ServiceIncident> _serviceIncidentRepos;

        public ServiceIncidentManager(ICoreServiceFactory coreFactory)
        {
            Guard.ArgumentNotNull(coreFactory, "coreFactory");
            this._serviceIncidentRepos = coreFactory.GetRepository<ServiceIncident>("core");
        }

        /// <summary>
        /// Synchronous method. Fetches the incident with the provided ID, or null if there is none.
        /// </summary>
        /// <param name="serviceIncidentId"></param>
        /// <returns></returns>
        public ServiceIncident Get(Guid serviceIncidentId)
        {
            Guard.ArgumentNotNull(serviceIncidentId, "Id");

            var filter = FilterBuilder.IsEqual("Id", serviceIncidentId);

            var incidents = this._serviceIncidentRepos.FindWhere(filter);

            // The sequence is counted first so that an empty result maps to null; otherwise the
            // first match is returned, like FirstOrDefault in GetAsync.
            return (incidents.Count() == 0) ? null : incidents.ElementAt(0);
        }

        public Task<ServiceIncident> GetAsync(Guid id)
        {
            var filter = FilterBuilder.IsEqual("Id", id);
            var incident = this._serviceIncidentRepos.FindWhere(filter).FirstOrDefault();
            return Task.FromResult(incident);
        }

        public Task<IEnumerable<ServiceIncident>> GetAsyncByService(string serviceName)
        {
            var filter = FilterBuilder.IsEqual("ServiceName", serviceName);
            // The filtered sequence is passed back as is, without being copied into a list.
            var incident = this._serviceIncidentRepos.FindWhere(filter);
            return Task.FromResult(incident);
        }

        public Task<bool> DeleteAsync(ServiceIncident incident)
        {
            // The repository's boolean result is returned unchanged.
            return Task.FromResult(this._serviceIncidentRepos.Delete(incident));
        }

        public Task<ServiceIncident> CreateAsync(ServiceIncident incident)
        {
            // Creation requires a non-empty Status and Description, while UpdateAsync below checks
            // only that the incident is not null.
            Guard.ArgumentNotNull(incident, "ServiceIncident");
            Guard.ArgumentNotNullOrEmptyString(incident.Status, "Status");
            Guard.ArgumentNotNullOrEmptyString(incident.Description, "Description");

            return Task.FromResult(this._serviceIncidentRepos.Add(incident));
        }

        public Task<ServiceIncident> UpdateAsync(ServiceIncident incident)
        {
            Guard.ArgumentNotNull(incident, "ServiceIncident");

            return Task.FromResult(this._serviceIncidentRepos.Update(incident));
        }
    }
}
