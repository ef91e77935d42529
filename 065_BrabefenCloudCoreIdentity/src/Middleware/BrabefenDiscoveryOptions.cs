/*
 * Holds the discovery middleware's URL path and catalog storage key; the setters normalize each
 * value so the middleware always reads a non-null string.
 */
namespace Brabefen.Cloud.Core.Identity.Middleware
{
    using global::Owin;
    using System;
    using System.Web;

    /// <summary>
    /// Meant to be extended or changed by users.
    /// </summary>
    public class BrabefenDiscoveryOptions
    {
        private const string DEFAULT_SERVICE_CATALOG_STORAGE_KEY = "SqlStorage";

        /// <summary>
        /// Public readonly instance field giving the path the constructor assigns.
        /// </summary>
        public readonly string DEFAULT_DISCOVERY_PATH = "/api/service-discovery";

        private string _discoveryPath;
        private string _serviceCatalogStorageKey;

        public BrabefenDiscoveryOptions(IAppBuilder app)
        {
            //Defaults
            DiscoveryPath = DEFAULT_DISCOVERY_PATH;
            ServiceCatalogStorageKey = DEFAULT_SERVICE_CATALOG_STORAGE_KEY;
        }

        /// <summary>
        /// URI Path to expose as the discovery provider.  Use a slash at the beginning
        /// Like this: /api/services will expose http://localhost/api/services when user
        /// sets option.DiscoveryPath = "/api/services";
        /// </summary>
        public string DiscoveryPath
        {
            get
            {
                return _discoveryPath;
            }

            set
            {
                // Null becomes empty, and the value is lowercased to match the middleware's
                // lowercased URL test; an empty path is contained in every URL.
                _discoveryPath = (value ?? string.Empty).ToLower();
            }
        }

        public string ServiceCatalogStorageKey
        {
            get
            {
                return _serviceCatalogStorageKey;
            }

            set
            {
                // Null restores the default storage key.
                _serviceCatalogStorageKey = value ?? DEFAULT_SERVICE_CATALOG_STORAGE_KEY;
            }
        }
    }
}
