/*
 * Finds the live SharePoint objects that match saved descriptions by trying several keys in turn.
 * It returns null when none matches, except for web applications, which throw. Sites and webs are
 * tried by ID and then by URL, lists by URL, name and ID, fields by ID, internal name and display
 * name, and role definitions by type, ID and name. List, role and default web lookups use the
 * calling thread's SPDisposableObjectWrapper, so its SPSite and SPWeb must be set on that thread
 * first. Returned sites and webs are new objects that the caller must dispose or hand to the
 * wrapper.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
    /// A helper class that finds the corresponding SharePoint out of a <see cref="Melretro.Dorvetro.Shared.SPWrappers.PBSerializedObject"/>.
    /// <remarks>
    /// The goal here is to be able to get the corresponding SharePoint object out of a <see cref="Melretro.Dorvetro.Shared.SPWrappers.PBSerializedObject"/>
    /// to be able to serialize all its properties.  Neither SharePoint nor the product offers a direct way to be able achieve this due to 
    /// how or what was implemented into the internal wrappers for the instances being searched for        
    /// 
    /// This class currently offers different helpers to get SP objects for the following types:
    ///     - <see cref="Microsoft.SharePoint.Administration.SPWebApplication"/>
    ///     - <see cref="Microsoft.SharePoint.SPSite"/>
    ///     - <see cref="Microsoft.SharePoint.SPFolder"/>
    ///     - <see cref="Microsoft.SharePoint.SPList"/>
    ///     - <see cref="Microsoft.SharePoint.SPListItem"/>
    ///     - <see cref="Microsoft.SharePoint.SPFile"/>
    ///     - <see cref="Microsoft.SharePoint.SPRoleDefinition"/>
    /// 
    /// As this methods internally interact with SharePoint and cause it to allocate unmanaged resources, they MUST be wrapped with resource cleanup logic.
    /// Typically this is found in <see cref="SPDisposableObjectWrapper"/>.  
    /// A working example exists in <see cref="Operation"/> where <see cref="SPDisposableObjectWrapper.DisposeSPObjects"/> 
    /// is always called when an operation is done
    /// </remarks>
    internal static class SPObjectFinder
    {
        /// <summary>
        /// Gets the SharePoint web application by its ID or name.
        /// </summary>
        /// <param name="webAppId">The GUID of the web application.</param>
        /// <param name="webAppName">The name of the web application.</param>
        /// <returns>The SharePoint web application</returns>
        /// <exception cref="PBException">If none their ID nor their name match an SP web application</exception>
        internal static SPWebApplication GetSPWebApplication(Guid webAppId, string webAppName)
        {
            SPWebApplication spWebApp = null;

            // Every web service in the local farm is searched, and either an ID match or a
            // case-insensitive name match counts. For example, a stale ID paired with a current
            // name still finds the application.
            var spWebServices = new SPWebServiceCollection(SPFarm.Local);
            foreach (SPWebService spWebService in spWebServices)
            {
                foreach (SPWebApplication inWebApp in spWebService.WebApplications)
                {
                    if (inWebApp.Id.Equals(webAppId) || inWebApp.Name.Equals(webAppName, StringComparison.OrdinalIgnoreCase))
                    {
                        spWebApp = inWebApp;
                        // The break leaves only the inner loop. The search continues through later
                        // web services, and a match found there replaces this one.
                        break;
                    }
                }
            }

            if (spWebApp != null)
            {
                return spWebApp;
            }

            // No match throws instead of returning null, unlike the other finders here.
            throw new PBException(string.Format(LocalizedStrings.Exception_InvalidWebApplication));
        }

        /// <summary>
        /// Gets the SharePoint web application by its ID.
        /// </summary>
        /// <param name="webAppId">The GUID of the web application.</param>
        /// <returns>The SharePoint web application</returns>
        internal static SPWebApplication GetSPWebApplication(Guid webAppId)
        {
            // No name is passed, so only the ID can match.
            return GetSPWebApplication(webAppId, null);
        }

        /// <summary>
        /// Gets the IIS path roots of all web applications in the farm.
        /// </summary>
        /// <returns>The paths pointing to all the path roots for all web applications in the farm.</returns>
        internal static IList<string> GetSPWebApplicationPathRoots()
        {
            List<string> pathRoots = new List<string>();
            var spWebServices = new SPWebServiceCollection(SPFarm.Local);
            foreach (SPWebService spWebService in spWebServices)
            {                   
                foreach (SPWebApplication webApp in spWebService.WebApplications)
                {
                    // Each web application adds one path per IIS settings entry, so an application
                    // extended to several zones adds several paths. Duplicate paths are kept.
                    foreach (var iisPair in webApp.IisSettings)
                    {
                        SPIisSettings iisSettings = iisPair.Value;
                        pathRoots.Add(iisSettings.Path.FullName);
                    }
                }                
            }

            return pathRoots;
        }

        /// <summary>
        /// Gets the SP site for a given site ID.
        /// </summary>
        /// <param name="siteId">The site GUID.</param>
        /// <returns>the SP site</returns>
        internal static SPSite GetSPSite(Guid siteId)
        {
            // A non-null ID is passed with no URL, so only the ID lookup is tried.
            return GetSPSite(siteId, null);
        }

        /// <summary>
        /// Gets the SP site for a given site ID or URL.
        /// </summary>
        /// <param name="siteId">The GUID of the site, can be <c>null</c>.</param>
        /// <param name="siteUrl">Absolute URL of the site, can be <c>null</c>.</param>
        /// <returns>the SP site</returns> 
        internal static SPSite GetSPSite(Guid? siteId, string siteUrl)
        {
            SPSite spSite = null;

            // Try by ID
            if (siteId != null)
            {
                try
                {
                    // Any exception from opening or validating the site is swallowed, so the URL
                    // lookup can still be tried.
                    spSite = new SPSite(siteId.Value);                                        
                    if (SPObjectHelper.IsSiteCollectionValid(spSite))
                    {
                        return spSite;
                    }
                }
                catch
                {
                }

                // A site that was opened but failed validation is disposed here, because it will
                // not be returned.
                if (spSite != null)
                {
                    spSite.Dispose();
                }

                spSite = null;
            }
            
            // Try by URL
            if (!string.IsNullOrEmpty(siteUrl))
            {
                // The URL is tried only after the ID lookup has failed or was skipped. With
                // neither a usable ID nor a URL, the result is null.
                try
                {
                    spSite = new SPSite(siteUrl);
                    if (SPObjectHelper.IsSiteCollectionValid(spSite))
                    {
                        return spSite;
                    }
                }
                catch
                {
                }

                if (spSite != null)
                {
                    spSite.Dispose();
                }

                spSite = null;
            }              

            return null;
        }

        /// <summary>
        /// Gets the SP web for a given web ID and web URL.
        /// </summary>
        /// <param name="webId">The ID.</param>
        /// <param name="webUrl">The URL.</param>
        /// <param name="spSite">The SPSite to be used to look for the SPWeb.</param>
        /// <returns>the SP web</returns>
        internal static SPWeb GetSPWeb(Guid? webId, string webUrl, SPSite spSite)
        {
            SPWeb spWeb = null;

            // Try by ID
            if (webId != null)
            {
                try
                {
                    // If spSite is null, this call throws and the catch swallows it, so the result
                    // is null rather than an exception.
                    spWeb = spSite.OpenWeb(webId.Value);
                    if (SPObjectHelper.IsWebSiteValid(spWeb))
                    {
                        return spWeb;
                    }
                }
                catch
                {
                }

                // A web that opened but failed validation is disposed before the URL is tried.
                if (spWeb != null)
                {
                    spWeb.Dispose();
                }

                spWeb = null;
            }

            // Try by URL
            if (!string.IsNullOrEmpty(webUrl))
            {
                try
                {                    
                    // The URL is resolved against the given site.
                    spWeb = spSite.OpenWeb(webUrl);
                    if (SPObjectHelper.IsWebSiteValid(spWeb))
                    {
                        return spWeb;
                    }
                }
                catch
                {
                }

                if (spWeb != null)
                {
                    spWeb.Dispose();
                }

                spWeb = null;
            }

            return null;
        }

        /// <summary>
        /// Gets the SP web for a given web ID and web URL.
        /// </summary>
        /// <param name="webId">The ID.</param>
        /// <param name="webUrl">The URL.</param>
        /// <returns>the SP web</returns>
        internal static SPWeb GetSPWeb(Guid? webId, string webUrl)
        {
            // Uses the calling thread's wrapper site. The returned web is not stored in the
            // wrapper, so the caller must assign it there or dispose it.
            return GetSPWeb(webId, webUrl, SPDisposableObjectWrapper.Instance.SPSite);
        }

        /// <summary>
        /// Gets the SP folder for a given PB folder.
        /// </summary>
        /// <param name="spParentFolder">The SPParentFolder to look for the subfolder in.</param>
        /// <param name="internalPBFolder">The PB folder.</param>
        /// <returns>The SP folder to look for in the given parent folder</returns>
        internal static SPFolder GetSPFolder(SPFolder spParentFolder, InternalPBFolder internalPBFolder)
        {
            try
            {
                // The child is looked up by the URL that SPObjectHelper builds from the parent and
                // the saved folder. An ArgumentException from the collection gives null.
                return spParentFolder.SubFolders[SPObjectHelper.GenerateFolderUrl(spParentFolder, internalPBFolder)];
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the SP list for a given PB list.
        /// </summary>
        /// <param name="internalPBList">The internal PB list.</param>
        /// <returns>the SP list</returns>
        internal static SPList GetSPList(InternalPBList internalPBList)
        {
            // The server-relative URL generated from the saved list is tried first, then its name,
            // then its ID.
            return GetSPList(SPObjectHelper.GenerateServerRelativeListUrl(internalPBList), internalPBList.Id, internalPBList.Name);
        }

        /// <summary>
        /// Gets the SP list for a given list ID.
        /// </summary>
        /// <param name="id">The GUID of the list to look for.</param>
        /// <returns>the SP list</returns>
        internal static SPList GetSPList(Guid id)
        {
            // An empty ID returns null at once, without any lookup.
            if (id.Equals(Guid.Empty))
            {
                return null;
            }

            return GetSPList(null, id, null);
        }

        /// <summary>
        /// Gets the SP list for a given PB list.
        /// </summary>
        /// <param name="url">The url.</param>
        /// <param name="id">The ID.</param>
        /// <param name="name">The name.</param>
        /// <returns>the SP list</returns>
        internal static SPList GetSPList(string url, Guid id, string name)
        {
            try
            {
                // Lookup order is URL, then name, then ID. For example, a list whose name changed
                // but whose URL stayed the same is found by URL, and one whose URL changed is
                // found by name.
                if (!string.IsNullOrEmpty(url))
                {
                    // Any exception here, including one from a missing web on this thread, is
                    // swallowed so the next key is tried.
                    SPList spList = SPDisposableObjectWrapper.Instance.SPWeb.GetList(url);
                    if (spList != null)
                    {
                        return spList;
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (!string.IsNullOrEmpty(name))
                {
                    // A non-empty name that matches ends the search, and the ID is never tried.
                    // Only an ArgumentException falls through to the ID lookup; other exceptions
                    // propagate to the caller.
                    return SPDisposableObjectWrapper.Instance.SPWeb.Lists[name];
                }
            }
            catch (ArgumentException)
            {
            }

            if (id.Equals(Guid.Empty))
            {
                return null;
            }

            try
            {
                // Any failure in the ID lookup gives null.
                return SPDisposableObjectWrapper.Instance.SPWeb.Lists[id];
            }
            catch (Exception)
            {
                return null;
            }            
        }

        /// <summary>
        /// Gets the SP list for a given PB list.
        /// </summary>
        /// <param name="pbList">The pb list.</param>
        /// <returns>the SP list</returns>
        internal static SPList GetSPList(Shared.SPWrappers.PBList pbList)
        {
            // The root folder's server-relative URL serves as the list URL.
            return GetSPList(pbList.RootFolderServerRelativeUrl, pbList.Id, pbList.Name);
        }

        /// <summary>
        /// Gets the SP list item for a given PB list item.
        /// </summary>
        /// <param name="spList">The SPList to look for the list item in.</param>
        /// <param name="internalPBListItemLocator">The internal PB list item locator.</param>
        /// <param name="urlTable">A table with a mapping of URLs to item GUIDS.</param>
        /// <returns>The SP list item</returns>
        internal static SPListItem GetSPListItem(SPList spList, InternalPBListItemLocator internalPBListItemLocator, Dictionary<string, Guid> urlTable)
        {
            // Items are found only through urlTable, which maps the locator's web-relative URL to
            // an item's unique ID. The list itself is never searched by URL.
            if (string.IsNullOrEmpty(internalPBListItemLocator.WebRelativeUrl))
            {
                return null;
            }

            SPListItem spListItem;
            // A locator whose URL is not a key returns null without touching spList. A key whose
            // ID no longer resolves also gives null, through the catch.
            if (urlTable.ContainsKey(internalPBListItemLocator.WebRelativeUrl))
            {
                try
                {
                    spListItem = spList.GetItemByUniqueId(urlTable[internalPBListItemLocator.WebRelativeUrl]);                    
                }
                catch
                {
                    spListItem = null;
                }
            }
            else
            {
                return null;
            }

            return spListItem;
        }

        /// <summary>
        /// Gets the file referenced by a given file locator.
        /// </summary>
        /// <param name="spFolder">The SPFolder.</param>
        /// <param name="internalPBFileLocator">The internal PB file locator.</param>
        /// <returns>The SP file referenced by the file locator</returns>
        internal static SPFile GetSPFile(SPFolder spFolder, InternalPBFileLocator internalPBFileLocator)
        {
            try
            {
                // An empty URL gives null before any file URL is generated.
                if (string.IsNullOrEmpty(internalPBFileLocator.WebRelativeUrl))
                {
                    return null;
                }

                string fileUrl = SPObjectHelper.GenerateFileUrl(spFolder, internalPBFileLocator);
                // The file is fetched through the folder's parent web. Only an ArgumentException
                // becomes null; other exceptions propagate.
                return spFolder.ParentWeb.GetFile(fileUrl);                
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the content type from a given set of content types which name matches the given search parameters.
        /// </summary>
        /// <param name="spContentTypes">The SPContentType collection.</param>
        /// <param name="contentTypeName">Name of the content type.</param>
        /// <param name="traverseHierarchy">if set to <c>true</c> the hierarchy needs to be traversed because the content type may inherit from a parent</param>
        /// <param name="parentWeb">The parent web to traverse to in case it needs to because the content type may inherit from a parent.</param>
        /// <returns>The SP content type</returns>
        internal static SPContentType GetSPContentTypeByName(SPContentTypeCollection spContentTypes, string contentTypeName, bool traverseHierarchy, SPWeb parentWeb)
        {
            // Each recursive call climbs one web: first the given collection, then parentWeb's
            // content types, then its parent's, until a match is found.
            SPContentType spContentType = spContentTypes[contentTypeName];

            // The climb stops when traversal is off or when a web has no parent, and the last
            // lookup's result, possibly null, is returned.
            if (spContentType == null && traverseHierarchy && parentWeb != null)
            {
                return GetSPContentTypeByName(parentWeb.ContentTypes, contentTypeName, true, parentWeb.ParentWeb);
            }

            return spContentType;
        }

        /// <summary>
        /// Gets a field by its Internal PB version of it and the SPListItem.
        /// </summary>
        /// <param name="spListItem">The SPListItem.</param>
        /// <param name="internalPBFields">The Internal PB fields.</param>
        /// <param name="internalPBFieldId">The PB Field ID.</param>
        /// <returns>The field represented by the InternalPBField and the spListItem object</returns>
        internal static SPField GetSPFieldInListItem(SPListItem spListItem, InternalPBFieldList internalPBFields, Guid internalPBFieldId)
        {
            SPField spField = null;
            try
            {
                // The field is tried by ID on the item first, and a failure is swallowed.
                spField = spListItem.Fields[internalPBFieldId];
            }
            catch
            {
            }

            if (spField != null)
            {
                return spField;
            }

            InternalPBField internalPBField;
            try
            {
                // If no saved field exists for this ID, there are no names to try, so the result
                // is null.
                internalPBField = internalPBFields[internalPBFieldId];
            }
            catch
            {
                return null;
            }

            try
            {
                // Next comes the internal name. A null result or an exception moves on to the
                // display name.
                spField = spListItem.Fields.GetFieldByInternalName(internalPBField.InternalName);
                if (spField != null)
                {
                    return spField;
                }
            }
            catch
            {
            }

            try
            {
                // The display name is the last attempt, and its result is returned even when it is
                // null.
                spField = spListItem.Fields[internalPBField.DisplayName];
            }
            catch
            {
            }

            return spField;
        }

        /// <summary>
        /// Gets the role definition that matches the provided internal PB version of it.
        /// </summary>
        /// <param name="internalPBRoleDefinition">The internal PB role definition.</param>
        /// <returns>The SP role definition match the provided InternalPBRoleDefinition object</returns>
        internal static SPRoleDefinition GetSPRoleDefinition(InternalPBRoleDefinition internalPBRoleDefinition)
        {
            try
            {
                // Role definitions in the thread's wrapper web are tried by type, then ID, then
                // name. Each failure is swallowed, and null is returned when all three fail.
                return SPDisposableObjectWrapper.Instance.SPWeb.RoleDefinitions.GetByType(internalPBRoleDefinition.RoleType);
            }
            catch
            {
            }

            try
            {
                return SPDisposableObjectWrapper.Instance.SPWeb.RoleDefinitions.GetById(internalPBRoleDefinition.Id);
            }
            catch
            {
            }

            try
            {
                return SPDisposableObjectWrapper.Instance.SPWeb.RoleDefinitions[internalPBRoleDefinition.Name];
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Gets the SP user by login name.
        /// </summary>
        /// <param name="spWeb">The SPWeb.</param>
        /// <param name="loginName">Name of the login.</param>
        /// <returns>
        /// The SPUser
        /// </returns>
        internal static SPUser GetSPUserByLoginName(SPWeb spWeb, string loginName)
        {
            try
            {
                // The web's Users collection is checked first, then SiteUsers. A login found in
                // neither gives null.
                return spWeb.Users[loginName];
            }
            catch
            {
            }

            try
            {
                return spWeb.SiteUsers[loginName];
            }
            catch
            {
            }

            return null;
        }
    }
}
