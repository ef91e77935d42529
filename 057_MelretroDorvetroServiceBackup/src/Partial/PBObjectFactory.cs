/*
 * Builds serializable PB snapshot objects from the local SharePoint farm: servers with their
 * visible service instances, web applications, site collections, webs, lists, list items, folders
 * and files. Callers enter through GetServers, GetWebApplications, GetWebApplication and GetWeb,
 * and the Construct methods then walk the object tree recursively, copying ids and names and
 * disposing each SPSite and SPWeb they open. ConstructPBWeb records only the web tree and admin
 * names, marking nodes the given user may not select. ConstructPBWebAllLevels also loads lists,
 * items, folders and files and makes no user check. Admin names gathered here feed
 * PBObjectHelper's case-insensitive comparisons.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
    internal static class PBObjectFactory
    {
        internal static PBServerList GetServers()
        {
            PBServerList servers = new PBServerList();
            // Every server in the farm is included; only hidden service instances are filtered, in
            // ConstructPBServer.
            foreach (SPServer spServer in SPFarm.Local.Servers)
            {
                PBServer pbServer = ConstructPBServer(spServer);
                servers.Add(pbServer);
            }
            return servers;
        }

        internal static PBWebApplicationList GetWebApplications(string username)
        {
            // Only emptiness is checked; the name is not used further in this method.
            if (string.IsNullOrEmpty(username))
            {
                throw new Exception("Username cannot be null");
            }

            PBWebApplicationList webApplications = new PBWebApplicationList();
            foreach (SPWebService spWebService in new SPWebServiceCollection(SPFarm.Local))
            {
                foreach (SPWebApplication spWebApplication in spWebService.WebApplications)
                {
                    // Every non-administration web application of every web service is listed.
                    if (!spWebApplication.IsAdministrationWebApplication)
                    {
                        // These entries carry only ids and names; ConstructPBWebApplication is
                        // what fills in Sites.
                        PBWebApplication pbWebApplication = new PBWebApplication(spWebApplication.Id, spWebService.Id, spWebApplication.Name, spWebApplication.DisplayName);
                        webApplications.Add(pbWebApplication);
                    }
                }
            }
            return webApplications;
        }

        internal static PBWebApplication GetWebApplication(Guid webServiceId, Guid webApplicationId, string username)
        {
            if (string.IsNullOrEmpty(username))
            {
                throw new Exception("Username cannot be null");
            }
            SPWebServiceCollection webServices = new SPWebServiceCollection(SPFarm.Local);
            SPWebService webService;
            // An indexer that throws and one that returns null are both turned into the same "No
            // web service exists" exception.
            try
            {
                webService = webServices[webServiceId];
            }
            catch
            {
                throw new Exception(string.Format("No web service exists in the local farm for ID {0}", webServiceId));
            }
            if (webService == null)
            {
                throw new Exception(string.Format("No web service exists in the local farm for ID {0}", webServiceId));
            }
            SPWebApplicationCollection webApplications = webService.WebApplications;
            SPWebApplication webApplication;
            // Same double guard as for the web service: a throw or a null both end in the "No web
            // application exists" exception.
            try
            {
                webApplication = webApplications[webApplicationId];
            }
            catch
            {
                throw new Exception(string.Format("No web application exists in the local farm for ID {0}", webApplicationId));
            }
            if (webApplication == null)
            {
                throw new Exception(string.Format("No web application exists in the local farm for ID {0}", webApplicationId));
            }

            // Unlike GetWebApplications, this builds the full site and web tree and marks what the
            // user may select.
            return ConstructPBWebApplication(webApplication, username);
        }

        internal static PBWeb GetWeb(Guid siteId, Guid webId, string username)
        {
            PBWeb web = null;
            // The whole load runs with elevated privileges, so the admin check inside is the check
            // made against username.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite spSite = new SPSite(siteId))
                {
                    using (SPWeb spWeb = spSite.AllWebs[webId])
                    {
                        if (!SPObjectHelper.IsUserWebSiteAdmin(spWeb, username))
                        {
                            throw new Exception(string.Format(BackupServiceResources.Exception_CallingUserIsNotWebSiteAdmin, username, spWeb.Name));
                        }
                        // Builds the full catalog, with lists, items, folders and files, for this
                        // web and all its subwebs.
                        web = ConstructPBWebAllLevels(spWeb, spSite);
                    }
                }
            });
            // web stays null if the delegate did not assign it, and that is reported as a failure
            // to load.
            if (web != null)
            {
                return web;
            }
            else
            {
                throw new Exception(string.Format("Could not get web site objects for web site {0} using user {1}", webId, username));
            }
        }

        internal static PBServer ConstructPBServer(SPServer spServer)
        {
            PBServer pbServer = new PBServer(spServer.Id, spServer.Name, spServer.DisplayName, spServer.Address, spServer.Role);
            foreach (SPServiceInstance spServiceInstance in spServer.ServiceInstances)
            {
                // Hidden service instances are skipped, so only visible ones are copied.
                if (!spServiceInstance.Hidden)
                {
                    pbServer.ServiceInstances.Add(ConstructPBServiceInstance(spServiceInstance));
                }
            }
            return pbServer;
        }

        internal static PBServiceInstance ConstructPBServiceInstance(SPServiceInstance spServiceInstance)
        {
            // Status is stored as its enum name string, for example Online.
            return new PBServiceInstance(spServiceInstance.Id, spServiceInstance.Name, spServiceInstance.DisplayName, spServiceInstance.TypeName, spServiceInstance.Status.ToString());
        }

        internal static PBWebApplication ConstructPBWebApplication(SPWebApplication spWebApplication, string username)
        {
            PBWebApplication pbWebApplication = new PBWebApplication(spWebApplication.Id, spWebApplication.WebService.Id, spWebApplication.Name, spWebApplication.DisplayName);

            // Site enumeration runs elevated; rights are not filtered here but expressed through
            // SelectedAllowed on each site and web.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                foreach (SPSite spSite in spWebApplication.Sites)
                {
                    // Each SPSite yielded by the collection is disposed once it has been
                    // converted.
                    using (spSite)
                    {
                        // A site is added even when the user is not an admin; ConstructPBSite only
                        // clears SelectedAllowed.
                        pbWebApplication.Sites.Add(ConstructPBSite(spSite, username));
                    }
                }
            });
            return pbWebApplication;
        }

        internal static PBSite ConstructPBSite(SPSite spSite, string username)
        {
            //OWS server will sometimes throw errors if we try to get the Owner and/or SecondaryContact.
            string owner = GetOwnerLoginName(spSite);
            // Reading SecondaryContact can throw on the server, so a failure leaves it null, as
            // GetOwnerLoginName does for the owner.
            string secondaryContact = null;
            try
            {
                if (spSite.SecondaryContact != null)
                {
                    secondaryContact = spSite.SecondaryContact.LoginName;
                }
            }
            catch
            {
            }
            PBSite pbSite = new PBSite(spSite.ID, spSite.WebApplication.Id, spSite.WebApplication.Name, spSite.Url, owner, secondaryContact);

            // RootWeb is disposed after conversion; ConstructPBWeb itself recurses into the child
            // webs.
            using (SPWeb spWeb = spSite.RootWeb)
            {
                pbSite.RootWeb = ConstructPBWeb(spWeb, spSite, username);
                // RootWebId is copied from the built root so it is available without walking
                // RootWeb.
                pbSite.RootWebId = pbSite.RootWeb.Id;
            }
            //Add all webs to allWebs.
            AddWebToAllWebs(pbSite, pbSite.RootWeb);

            // This check runs after RootWeb is set, because IsUserSiteAdmin consults
            // RootWeb.SiteAdmins as well as owner and secondary contact.
            if (!PBObjectHelper.IsUserSiteAdmin(pbSite, username))
            {
                pbSite.SelectedAllowed = false;
            }
            return pbSite;
        }

        /// <summary>
        /// No user check is made here, and every web is built with ConstructPBWebAllLevels, so
        /// lists and files are included.
        /// </summary>
        internal static PBSite ConstructPBSiteAllLevels(SPSite spSite)
        {
            string secondaryContact = null;
            if (spSite.SecondaryContact != null)
            {
                secondaryContact = spSite.SecondaryContact.LoginName;
            }
            string owner = GetOwnerLoginName(spSite);
            PBSite pbSite = new PBSite(spSite.ID, spSite.WebApplication.Id, spSite.WebApplication.Name, spSite.Url, owner, secondaryContact);

            using (SPWeb spWeb = spSite.RootWeb)
            {
                pbSite.RootWeb = ConstructPBWebAllLevels(spWeb, spSite);
                pbSite.RootWebId = pbSite.RootWeb.Id;
            }
            //Add all webs to allWebs.
            AddWebToAllWebs(pbSite, pbSite.RootWeb);
            return pbSite;
        }

        /// <summary>
        /// Returns the login name of the site collection owner, or null when there is none or
        /// the server throws while reading it.
        /// </summary>
        private static string GetOwnerLoginName(SPSite spSite)
        {
            string owner = null;
            try
            {
                if (spSite.Owner != null)
                {
                    owner = spSite.Owner.LoginName;
                }
            }
            catch
            {
            }
            return owner;
        }

        /// <summary>
        /// Depth-first and pre-order, a parent is added before its children. For example, root R
        /// with children A (having child A1) and B gives R, A, A1, B.
        /// </summary>
        private static void AddWebToAllWebs(PBSite pbSite, PBWeb parentWeb)
        {
            pbSite.AllWebs.Add(parentWeb);
            foreach (PBWeb childWeb in parentWeb.Webs)
            {
                AddWebToAllWebs(pbSite, childWeb);
            }
        }

        internal static PBWeb ConstructPBWeb(SPWeb spWeb, SPSite spSite, string username)
        {
            PBWeb pbWeb = new PBWeb(spWeb.ID, spWeb.ParentWebId, spSite.ID, spSite.WebApplication.Id, spSite.WebApplication.Name, spWeb.Name, spWeb.Title, spWeb.Url, spWeb.ServerRelativeUrl, spWeb.IsRootWeb);

            //Add the _siteAdmins, which appear to be listed in the UI as site collection administrators.
            AddAdminsToPBWeb(spWeb, pbWeb);

            // SelectedAllowed is cleared per web, so a user may be allowed on a subweb while not
            // allowed on its parent.
            if (!PBObjectHelper.IsUserWebAdmin(pbWeb, username))
            {
                pbWeb.SelectedAllowed = false;
            }

            // Indexing Webs by position lets each child SPWeb be disposed right after its subtree
            // is converted.
            for (int idx = 0; idx < spWeb.Webs.Count; idx ++)
            {
                using (SPWeb childWeb = spWeb.Webs[idx])
                {
                    pbWeb.Webs.Add(ConstructPBWeb(childWeb, spSite, username));
                }
            }
            return pbWeb;
        }

        internal static PBWeb ConstructPBWebAllLevels(SPWeb spWeb, SPSite spSite)
        {
            PBWeb pbWeb = new PBWeb(spWeb.ID, spWeb.ParentWebId, spSite.ID, spSite.WebApplication.Id, spSite.WebApplication.Name, spWeb.Name, spWeb.Title, spWeb.Url, spWeb.ServerRelativeUrl, spWeb.IsRootWeb);

            //Add the _siteAdmins, which appear to be listed in the UI as site collection administrators.
            AddAdminsToPBWeb(spWeb, pbWeb);

            // The folder walk from the web's root folder collects document library folders and
            // files and the top-level Lists folder; see ConstructPBFolder.
            pbWeb.RootFolder = ConstructPBFolder(spWeb.RootFolder, spWeb);

            foreach (SPList spList in spWeb.Lists)
            {
                // Document libraries are excluded, since ConstructPBList throws for them and their
                // files are gathered by the folder walk above.
                if (!(spList is SPDocumentLibrary))
                {
                    // On the root web, the list titled User Information List is also left out; on
                    // other webs, a list with that title is kept.
                    if (!spWeb.IsRootWeb || String.IsNullOrEmpty(spList.Title) || !spList.Title.Equals("User Information List"))
                    {
                        pbWeb.Lists.Add(ConstructPBList(spList));
                    }
                }
            }
            foreach (SPWeb childWeb in spWeb.Webs)
            {
                // Each child SPWeb from the enumeration is disposed after its subtree is built.
                using (childWeb)
                {
                    pbWeb.Webs.Add(ConstructPBWebAllLevels(childWeb, spSite));
                }
            }
            return pbWeb;
        }

        /// <summary>
        /// SiteAdmins gets the site collection administrators. WebAdmins gets users holding the
        /// Administrator role type, directly or through a group, but only when the web has its own
        /// role assignments. A web that inherits its permissions gets no WebAdmins entries.
        /// </summary>
        private static void AddAdminsToPBWeb(SPWeb spWeb, PBWeb pbWeb)
        {
            foreach (SPUser siteAdmin in spWeb.SiteAdministrators)
            {
                pbWeb.SiteAdmins.Add(siteAdmin.LoginName);
            }

            //We need to dig down now to the web-level _webAdmins. 
            if (spWeb.HasUniqueRoleAssignments)
            {
                foreach (SPRoleAssignment roleAssignment in spWeb.RoleAssignments)
                {
                    //While a role assignment can be granted multiple role bindings, we need to check if the user has
                    //a specifc one: Manage Permissions.
                    foreach (SPRoleDefinition roleDefinition in roleAssignment.RoleDefinitionBindings)
                    {
                        // Only the built-in Administrator role type counts; bindings of any other
                        // type are ignored.
                        if (roleDefinition.Type == SPRoleType.Administrator)
                        {
                            //We have a _webAdmin.
                            SPUser user = roleAssignment.Member as SPUser;
                            if (user != null)
                            {
                                // Only checking for login name at the moment based
                                // on historical backup/restore task status usage.
                                pbWeb.WebAdmins.Add(user.LoginName);
                            }

                            // A group assignment adds the login name of each user in the group
                            // rather than the group's own name.
                            SPGroup group = roleAssignment.Member as SPGroup;
                            if (group != null)
                            {
                                foreach (SPUser userInGroup in group.Users)
                                {
                                    pbWeb.WebAdmins.Add(userInGroup.LoginName);
                                }
                            }
                        }
                    }
                }
            }
        }

        internal static PBList ConstructPBList(SPList spList)
        {
            // Document libraries are rejected; their content is captured through ConstructPBFolder
            // instead.
            if (spList is SPDocumentLibrary)
            {
                //use ConstructPBDocumentLibrary for this list.
                throw new Exception("Should not construct lightweight catalog (PBList) for list that is document library!");
            }
            PBList pbList = new PBList(spList.ID, spList.Title, spList.Description, spList.RootFolder.Url, spList.ParentWeb.ID);
            // Folder items go to Folders and regular items to Items, both converted by
            // ConstructPBListItem.
            foreach (SPListItem spListItemFolder in spList.Folders)
            {
                pbList.Folders.Add(ConstructPBListItem(spListItemFolder));
            }
            foreach (SPListItem spListItem in spList.Items)
            {
                pbList.Items.Add(ConstructPBListItem(spListItem));
            }
            return pbList;
        }

        internal static PBListItem ConstructPBListItem(SPListItem spListItem)
        {
            // Rejects items of document libraries, as ConstructPBList does for the libraries
            // themselves.
            if (spListItem.ParentList is SPDocumentLibrary)
            {
                //use ConstructPBDocumentLibrary for this list.
                throw new Exception("Should not construct lightweight catalog (PBListItem) for a list item that is part of a document library!");
            }
            return new PBListItem(spListItem.UniqueId, spListItem.ID, spListItem.Name, spListItem.DisplayName, spListItem.Url, spListItem.ParentList.ID);
        }

        internal static PBFolder ConstructPBFolder(SPFolder spFolder, SPWeb parentWeb)
        {
            PBFolder pbFolder = new PBFolder(spFolder.UniqueId, parentWeb.ID, spFolder.ParentListId, spFolder.ParentFolder.UniqueId, spFolder.ContainingDocumentLibrary, spFolder.Name, spFolder.Url);

            // Returns early when the PBFolder reports IsListsFolder, leaving its Files and
            // SubFolders unread.
            if (pbFolder.IsListsFolder)
            {
                //If this is a Lists folder, we don't load up the SPFiles below, so just return immediately.
                return pbFolder;
            }

            foreach (SPFile spFile in spFolder.Files)
            {
                // Only files that belong to a document library are recorded.
                if (spFile.InDocumentLibrary)
                {
                    pbFolder.Files.Add(ConstructPBFile(spFile));
                }
            }
            //Go through the SPFolders.  Folders outside of any list are only followed if they are the Lists folder.

            foreach (SPFolder spSubFolder in spFolder.SubFolders)
            {
                // A Guid.Empty ParentListId means the folder belongs to no list; among those, only
                // one named exactly Lists, compared case-sensitively, is followed.
                if (spSubFolder.ParentListId.Equals(Guid.Empty))
                {
                    if (!string.IsNullOrEmpty(spSubFolder.Name) && spSubFolder.Name.Equals("Lists"))
                    {
                        pbFolder.SubFolders.Add(ConstructPBFolder(spSubFolder, parentWeb));
                    }
                }
                else
                {
                    //It's a list - only iterate the document librares!
                    if (parentWeb.Lists[spSubFolder.ParentListId] is SPDocumentLibrary)
                    {
                        pbFolder.SubFolders.Add(ConstructPBFolder(spSubFolder, parentWeb));
                    }
                }
            }
            return pbFolder;
        }

        internal static PBFile ConstructPBFile(SPFile spFile)
        {
            // Only identity, parent folder id and name are kept; file content is not read here.
            return new PBFile(spFile.UniqueId, spFile.ParentFolder.UniqueId, spFile.Name);
        }
    }
}
