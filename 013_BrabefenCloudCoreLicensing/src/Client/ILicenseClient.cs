using Brabefen.Cloud.Core.Licensing.Client.Models;
using Brabefen.Cloud.Core.Licensing.Interfaces;
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Licensing.Client
{
    public interface ILicenseClient
    {
        /// <summary>
        /// Gets the app license for the user and app which are in the current Thread.CurrentPrincipal
        /// </summary>
        /// <returns>The License DTO containing licensing data.</returns>
        Task<AppPermissionLicenseDTO> GetUserAppLicense(Guid appId);

        /// <summary>
        /// Gets the app license for the user and app, for the specified user using the specified tenant.
        /// </summary>
        /// <param name="tenant">The tenant name to use when requesting the app license.</param>
        /// <param name="userId">The ID of the user to request the licensing data for.</param>
        /// <returns>The License DTO containing licensing data.</returns>
        Task<AppPermissionLicenseDTO> GetUserAppLicenseTenant(Guid appId, string tenant, Guid userId);

        /// <summary>
        /// Gets all the apps which a user is entitled to use for the specified tenant.
        /// </summary>
        Task<List<AllowedAppDTO>> GetEntitledAppsForUser(string tenant, Guid userId);

        /// <summary>
        /// Gets all the apps which a user is entitled to use for the specified tenant.
        /// </summary>
        /// <param name="tenant">The company or developer name</param>
        /// <param name="userId">The user's id.</param>
        /// <param name="includeNonVisible">Includes apps that are not visible in all the Apps results.</param>
        /// <returns>List of apps that a user is entitled to use.</returns>
        Task<List<AllowedAppDTO>> GetEntitledAppsForUser(string tenant, Guid userId, bool includeNonVisible);

        /// <summary>
        /// Determines whether a user has a license to an app
        /// </summary>
        Task<bool> HasApp(Guid appId);

        /// <summary>
        /// Determines whether a user has a specific permission for the app for the current tenant
        /// </summary>
        Task<bool> HasPermission(Guid appId, Guid permissionId);

        /// <summary>
        /// Determines whether a user has a specific feature for the app for the current tenant
        /// </summary>
        Task<bool> HasFeature(Guid appId, Guid featureId);

        /// <summary>
        /// Gets all available app manifests in the cloud licensing database
        /// </summary>
        Task<List<IAppManifest>> GetAvailableAppManifests();

        /// <summary>
        /// Gets an app manifest for a specific app id and version
        /// </summary>
        /// <param name="appId">The app's unique reference</param>
        /// <param name="appVersion">Version to retrieve</param>
        Task<IAppManifest> GetAppManifest(Guid appId, Version appVersion);

        /// <summary>
        /// Gets all app lincenses for the current tenant
        /// </summary>
        Task<List<IAppLicense>> GetAllTenancyLicenses();

        /// <summary>
        /// Gets the license for a specified app for the current tenant
        /// </summary>
        Task<IAppLicense> GetTenancyLicense(Guid appId);
        /// <summary>
        /// Gets the License of all the apps for a given tenant.
        /// </summary>
        /// <param name="tenant">The tenant or company name.</param>
        /// <returns>A list of all app licenses for the given tenant.</returns>
        Task<List<IAppLicense>> GetTenancyLicenses(string tenant);
        /// <summary>
        /// Adds a new license. To create the license we need a valid License object and tenant for it.
        /// </summary>
        /// <param name="tenant">Tenant to assign the new license to</param>
        /// <param name="license">License to create an App</param>
        Task<AppLicenseDTO> AddNewLicense(string tenant, IAppLicense license);
        /// <summary>
        /// Adds a new license bases on a specified product sku.
        /// </summary>
        /// <param name="tenant">The Tenant to assign the new license to</param>
        /// <param name="sku">The product's SKU used to add a configuration for the specified tenant.</param>
        Task<AppLicenseDTO> AddNewLicenseBySku(string tenant, string sku);
        /// <summary>
        /// Updates a given license
        /// </summary>
        Task<AppLicenseDTO> UpdateLicense(string tenant, IAppLicense license);
        /// <summary>
        /// Gets a license from a specified tenant and app id.
        /// </summary>
        Task<AppLicenseDTO> GetLicense(string tenant, Guid appId);

        /// <summary>
        /// Gets a product if it exists.
        /// </summary>
        /// <param name="sku">The SKU of the Product.</param>
        /// <returns>The product that matches the given SKU.</returns>
        Task<StoreProductDTO> GetProductBySku(string sku);

        /// <summary>
        /// Gets addon products based on the store group Id.
        /// </summary>
        /// <param name="storeGroupId">The folder Id that holds the products to be extracted.</param>
        /// <returns>A list of products found in the same folder as the given Id.</returns>
        Task<List<StoreProductDTO>> GetProductAddOns(string storeGroupId);

        /// <summary>
        /// Gets a list of all products in the Zuora Store or includes addons.
        /// </summary>
        /// <param name="includeAddOns">Used for querying addon products as well.</param>
        /// <returns>A list of all the products in the Zuora Store with the option to include Addons.</returns>
        Task<List<StoreProductDTO>> GetAllProducts(bool includeAddOns = false);

        /// <summary>
        /// Gets a list with a group of products sharing the same group Id.
        /// </summary>
        /// <param name="storeGroupId">The group Id is the folder where the products are located in the store.</param>
        /// <param name="includeAddOns">Returns or hides addon products.</param>
        /// <returns>A list of products that share the group Id sent through the paramenters.</returns>
        Task<List<StoreProductDTO>> GetProductsByGroupId(string storeGroupId, bool includeAddOns = false);

        /// <summary>
        /// The link used to go to the Zuora store, where we are able to buy the product selected.
        /// </summary>
        /// <param name="sku">The SKU used to build the return url expected to run after a purchase is completed.</param>
        /// <returns>A proper url to go to the store, to check out a shopping cart with the products selected.</returns>
        Task<Uri> GetStorePurchaseLink(string sku);
    }
}
