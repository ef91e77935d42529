/*
 * Serves service catalog entries by name or as a whole list from a cache held in static fields, so
 * every instance in the process shares one copy. Each public lookup first calls
 * updateServiceCatalogCacheIfNeeded. That method reloads every row from the repository when the
 * cache is empty, at least ten minutes old, or flagged by a failed load. The name map keeps only
 * entries with no target environment, while the list keeps every loaded row. Inactive entries are
 * hidden unless the caller asks for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces.Models;

namespace Brabefen.Cloud.Core.Server.Providers
{
    [Obsolete("Use ServiceCatalogCache.")]
    public class ServiceCatalogProvider : IServiceCatalogProvider
    {
        private ICoreServiceFactory _coreFactory;
        private readonly ITraceEventProvider _logger;
        private string _cloudSqlConfigKey;

        /// <summary>
        /// Shared by all instances and replaced as a whole on each reload; nothing here edits it in
        /// place.
        /// </summary>
        private static List<ServiceCatalog> _serviceCatalogCache = null;
        private static Dictionary<string, ServiceCatalog> _serviceNameMap = null;
        private static DateTime _serviceCatalogCacheLastUpdated = DateTime.MinValue;
        /// <summary>
        /// Set when a reload throws, so the next call reloads whatever the cache's age.
        /// </summary>
        private static bool _dirty = false;

        public ServiceCatalogProvider(ICoreServiceFactory coreFactory, string cloudSqlConfigKey = ApplicationConstants.DefaultNamespaces.SqlStorage)
        {
            Guard.ArgumentNotNull(coreFactory, nameof(coreFactory));

            _coreFactory = coreFactory;
            _logger = coreFactory.GetTraceManager()[ApplicationConstants.ComponentNameConstants.IdentityComponent];
            _cloudSqlConfigKey = cloudSqlConfigKey;
        }

        public ServiceCatalog GetService(string serviceName)
        {
            return GetService(serviceName, false);
        }

        public ServiceCatalog GetService(string serviceName, bool includeInactive)
        {
            updateServiceCatalogCacheIfNeeded();
            // ContainsKey throws ArgumentNullException for a null serviceName. An unknown name
            // returns null, and so does a known inactive entry unless includeInactive is true.
            if (_serviceNameMap.ContainsKey(serviceName))
            {
                ServiceCatalog service = _serviceNameMap[serviceName];
                if(!includeInactive && !service.IsActive)
                {
                    service = null;
                }

                return service;
            }

            return null;
        }

        public List<ServiceCatalog> GetServiceCatalog()
        {
            return GetServiceCatalog(false);
        }

        public List<ServiceCatalog> GetServiceCatalog(bool includeInactive)
        {
            updateServiceCatalogCacheIfNeeded();
            if (_serviceCatalogCache != null)
            {
                if (!includeInactive)
                {
                    // Builds a new filtered list on each call. The unfiltered branch below returns
                    // the shared cached list itself, so a caller that changes it changes what
                    // every later call sees until the next reload.
                    return _serviceCatalogCache.Where(s => s.IsActive == true).ToList();
                }

                return _serviceCatalogCache;
            }

            return null;
        }

        private void updateServiceCatalogCacheIfNeeded()
        {
            try
            {
                // Example: after a load at time t, calls before t plus ten minutes return here.
                // The first call after that window, or any call after a failed load, reloads.
                if ((_serviceCatalogCache != null) && (_serviceCatalogCacheLastUpdated.AddMinutes(10) > DateTime.UtcNow) && (_dirty == false))
                {
                    return;
                }

                // Cleared before loading so that a successful reload ends the retry state; the
                // catch block sets it again if anything below throws.
                _dirty = false;
                
                IEnumerable<ServiceCatalog> serviceCatalog = _coreFactory.GetRepository<ServiceCatalog>(ApplicationConstants.DefaultNamespaces.core, _cloudSqlConfigKey).FindWhere(FilterBuilder.FindAll);
                Dictionary<string, ServiceCatalog> serviceNameMap = new Dictionary<string, ServiceCatalog>();

                foreach(ServiceCatalog definition in serviceCatalog)
                {
                    // When names repeat, the first entry returned by the query wins. Entries with
                    // a target environment are left out of the name map but stay in the cached
                    // list.
                    if (string.IsNullOrEmpty(definition.TargetEnvironment) &&
                        !serviceNameMap.ContainsKey(definition.Name))
                    {
                        serviceNameMap.Add(definition.Name, definition);
                    }
                }

                _serviceCatalogCacheLastUpdated = DateTime.UtcNow;
                _serviceCatalogCache = (List<ServiceCatalog>)serviceCatalog;
                _serviceNameMap = serviceNameMap;
            }
            catch (Exception ex)
            {
                _dirty = true;
                _logger.TraceError(ex);
                // The error is logged and rethrown, and the previous list and map stay in place.
                throw;
            }
        }
    }
}
