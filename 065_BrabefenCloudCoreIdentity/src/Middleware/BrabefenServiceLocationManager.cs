/*
 * Keeps the service catalog in a static list shared by all requests and reloads it at most every
 * 15 minutes, only when the per-request container is enabled. The reload reads from the catalog
 * provider of the context passed in.
 */
namespace Brabefen.Cloud.Core.Identity.Middleware
{
    using global::Owin;
    using Microsoft.Owin;
    using Server;
    using Server.Interfaces;
    using Server.Interfaces.Models;
    using Server.Providers;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Web;

    /// <summary>
    /// Implementation for BrabefenServiceLocationManager.  Using OWIN context to provide current instance to the whole thing.
    /// </summary>
    public static class BrabefenServiceLocationManager
    {
        private static List<ServiceCatalog> _cache = new List<ServiceCatalog>();
        private static DateTime _nextCacheUpdate = DateTime.UtcNow;

        /// <summary>
        /// Fetch the catalog whose owner is this assembly.  
        /// </summary>
        /// <param name="context"></param>
        public static Task<List<ServiceCatalog>> GetCatalogAsync(IOwinContext context, string sqlStorageKey)
        {
            if (context.IsDependencyContainerSupported())
            {
                if (_nextCacheUpdate <= DateTime.UtcNow)
                {
                    try
                    {
                        UpdateCache(context, sqlStorageKey);
                    }
                    finally
                    {
                        // The deadline advances even when the reload throws. The exception still
                        // propagates, the previous list stays, and no retry happens for 15
                        // minutes.
                        _nextCacheUpdate = DateTime.UtcNow.AddMinutes(15);
                    }
                }
            }
            // Callers receive the shared list instance itself.
            return Task.FromResult(_cache);
        }

        /// <summary>
        /// Updates the cache with new catalogs to match state of db
        /// </summary>
        private static void UpdateCache(IOwinContext context, string sqlStorageKey)
        {
            // The static reference is replaced with a new list, so a caller holding the old list
            // keeps a complete one.
            _cache = context.GetCoreServiceFactory().GetServiceCatalogProvider().GetServiceCatalog(true).ToList();
        }
    }
}
