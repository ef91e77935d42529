using System;
using Melretro.Dorvetro.Service.Backup.Helpers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
  internal static class LivePBObjectFactory
  {
    //
    // LIGHTWEIGHT CATALOG OBJECTS
    //

    internal static PBSerializedObjectList<LivePBServer> GetLiveServers()
    {
      var liveServers = new PBSerializedObjectList<LivePBServer>();

      var farm = SPFarm.Local;

      foreach (var farmServer in farm.Servers)
      {
          var liveServer = ConstructLivePBServer(farmServer);
          liveServers.Add(liveServer);
      }

      return liveServers;
    }

    // get all non-admin web apps
    internal static PBSerializedObjectList<LivePBWebApplication> GetLiveWebApplications(string username)
    {
      if (string.IsNullOrEmpty(username))
      {
        throw new PBException("Username cannot be null");
      }

      var liveWebApps = new PBSerializedObjectList<LivePBWebApplication>();

      var webServices = new SPWebServiceCollection(SPFarm.Local);

      foreach (var webService in webServices)
      {
        foreach (SPWebApplication webApp in webService.WebApplications)
        {
          if (webApp.IsAdministrationWebApplication)
          {
            continue;
          }

          var liveWebApp = new LivePBWebApplication(webApp.Id, webService.Id, webApp.Name, webApp.DisplayName);
          liveWebApps.Add(liveWebApp);
        }
      }

      return liveWebApps;
    }

    // get single web app
    internal static LivePBWebApplication GetLiveWebApplication(Guid webServiceId, Guid webApplicationId, string username)
    {
      if (string.IsNullOrEmpty(username))
      {
        throw new PBException("Username cannot be null");
      }

      var webServices = new SPWebServiceCollection(SPFarm.Local);

      SPWebService webService;
      try
      {
        webService = webServices[webServiceId];
      }
      catch
      {
        throw new PBException(string.Format("No web service exists in the local farm for ID {0}", webServiceId));
      }

      if (webService == null)
      {
        throw new PBException(string.Format("No web service exists in the local farm for ID {0}", webServiceId));
      }

      var webApps = webService.WebApplications;

      SPWebApplication webApp;
      try
      {
        webApp = webApps[webApplicationId];
      }
      catch
      {
        throw new PBException(string.Format("No web application exists in the local farm for ID {0}", webApplicationId));
      }

      if (webService == null || webApp == null)
      {
        throw new PBException(string.Format("No web application exists in the local farm for ID {0}", webApplicationId));
      }

      return ConstructLivePBWebApplication(webApp, username);
    }

    /// <summary>
    /// Given the GUID of a web site and the GUID of a web therein, return the associated live PB web object
    /// This call uses elevated privileges while it is fetching data from the farm.
    /// </summary>
    internal static LivePBWeb GetLiveWeb(Guid siteId, Guid webId, string username)
    {
      // Use elevated privileges to construct the webs, even if the webs are not accessible by the backup agent
      LivePBWeb pbWeb = null;
      SPSecurity.RunWithElevatedPrivileges(delegate
      {
        using (var spSite = new SPSite(siteId))
        {
          using (var spWeb = spSite.AllWebs[webId])
          {
            // make sure the user has permission to view the web
            if (!SPObjectHelper.IsUserWebSiteAdmin(spWeb, username))
            {
              throw new PBException(string.Format(Service.Helpers.BackupServiceResources.Exception_CallingUserIsNotWebSiteAdmin, username, spWeb.Name));
            }

            // If the user has permission, get the web contents and use elevated privileges to get the web objects
            pbWeb = ConstructLivePBWebAllLevels(spWeb, spSite);
          }
        }
      });

      if (pbWeb != null)
      {
        return pbWeb;
      }
      else
      {
        throw new PBException(string.Format("Could not get web site objects for web site {0} using user {1}", webId, username));
      }
    }

    internal static LivePBServer ConstructLivePBServer(SPServer spServer)
    {
      var pbServer = new LivePBServer(spServer.Id, spServer.Name, spServer.DisplayName, spServer.Address, spServer.Role);

      foreach (SPServiceInstance spServiceInstance in spServer.ServiceInstances)
      {
        if(!spServiceInstance.Hidden)
          pbServer.ServiceInstances.Add(ConstructLivePBServiceInstance(spServiceInstance));
      }

      return pbServer;
    }

    internal static LivePBServiceInstance ConstructLivePBServiceInstance(SPServiceInstance spServiceInstance)
    {
      return new LivePBServiceInstance(spServiceInstance.Id, spServiceInstance.Name, spServiceInstance.DisplayName, spServiceInstance.TypeName, spServiceInstance.Status.ToString());
    }

    internal static LivePBWebApplication ConstructLivePBWebApplication(SPWebApplication spWebApplication, string username)
    {
      var pbWebApplication = new LivePBWebApplication(spWebApplication.Id, spWebApplication.WebService.Id, spWebApplication.Name, spWebApplication.DisplayName);

      SPSecurity.RunWithElevatedPrivileges(delegate()
      {
        foreach (SPSite spSite in spWebApplication.Sites)
        {
          using(spSite)
          {
            pbWebApplication.Sites.Add(ConstructLivePBSite(spSite, username));
          }
        }
      }
      );

      return pbWebApplication;
    }

    internal static LivePBSite ConstructLivePBSite(SPSite spSite, string username)
    {
      using (var rootWeb = spSite.RootWeb)
      {
        var pbSite = new LivePBSite(spSite.ID, spSite.WebApplication.Id, spSite.WebApplication.Name, spSite.Url);

        // need to do this because site level content selection uses whether the agent account is a site admin
        if (!SPObjectHelper.IsUserSiteCollectionAdmin(spSite, username))
        {
          pbSite.SelectedAllowed = false;
        }

        var rootPBWeb = ConstructLivePBWeb(rootWeb, spSite, pbSite, username);
        pbSite.RootWeb = rootPBWeb;

        return pbSite;
      }
    }

    internal static LivePBWeb ConstructLivePBWeb(SPWeb spWeb, SPSite spSite, LivePBSite pbSite, string username)
    {
      var pbWeb = new LivePBWeb(spWeb.ID, spWeb.ParentWebId, spSite.ID, spSite.WebApplication.Id, spSite.WebApplication.Name, spWeb.Name, spWeb.Title, spWeb.Url, spWeb.ServerRelativeUrl, spWeb.IsRootWeb);
      pbSite.AllWebs.Add(pbWeb);

      if (!SPObjectHelper.IsUserWebSiteAdmin(spWeb, username))
      {
        pbWeb.SelectedAllowed = false;
      }

      for (var i = 0; i < spWeb.Webs.Count; i++)
      {
        using (var childSpWeb = spWeb.Webs[i])
        {
          pbWeb.Webs.Add(ConstructLivePBWeb(childSpWeb, spSite, pbSite, username));
        }
      }

      return pbWeb;
    }

    /// <summary>
    /// Return a web object including the webs, the lists, and the root folder of each
    /// This call assumes elevated privileges
    /// </summary>
    internal static LivePBWeb ConstructLivePBWebAllLevels(SPWeb spWeb, SPSite spSite)
    {
      var pbWeb = new LivePBWeb(spWeb.ID, spWeb.ParentWebId, spSite.ID, spSite.WebApplication.Id, spSite.WebApplication.Name, spWeb.Name, spWeb.Title, spWeb.Url, spWeb.ServerRelativeUrl, spWeb.IsRootWeb);

      // populate the root folder
      pbWeb.RootFolder = ConstructLivePBFolder(spWeb.RootFolder, spWeb);

      // populate the lists (all levels)
      foreach (SPList spList in spWeb.Lists)
      {
        if (SPObjectHelper.IsListValidForBackup(spList, true))
        {
          var pbList = ConstructLivePBList(spList);
          pbWeb.Lists.Add(pbList);
        }
      }

      // populate the sub-webs (all levels)
      foreach (SPWeb childSpWeb in spWeb.Webs)
      {
        using (childSpWeb)
        {
          pbWeb.Webs.Add(ConstructLivePBWebAllLevels(childSpWeb, spSite));
        }
      }

      return pbWeb;
    }
    
    internal static LivePBList ConstructLivePBList(SPList spList)
    {
      var pbList = new LivePBList(spList.ID, spList.Title, spList.Description, spList.RootFolder.Url, spList.ParentWeb.ID);

      // populate the root folder
      pbList.RootFolder = ConstructLivePBFolder(spList.RootFolder, spList.ParentWeb);

      // For object counting purposes, we do not count document library items
      if (!(spList is SPDocumentLibrary))
      {
        foreach (SPListItem spListItem in spList.Folders)
        {
          pbList.ListItemFolders.Add(ConstructLivePBListItem(spListItem));
        }

        foreach(SPListItem spListItem in spList.Items)
        {
          pbList.Items.Add(ConstructLivePBListItem(spListItem));
        }
      }
      return pbList;
    }

    internal static LivePBListItem ConstructLivePBListItem(SPListItem spListItem)
    {
      if (spListItem.ParentList is SPDocumentLibrary)
      {
        throw new PBException("Should not construct lightweight catalog (LivePBListItem) for a list item that is part of a document library!");
      }

      return new LivePBListItem(spListItem.UniqueId, spListItem.ID, spListItem.Name, spListItem.DisplayName, spListItem.Url, spListItem.ParentList.ID);
    }

    internal static LivePBFolder ConstructLivePBFolder(SPFolder spFolder, SPWeb parentWeb)
    {
      var pbFolder = new LivePBFolder(spFolder.UniqueId, parentWeb.ID, spFolder.ParentListId, spFolder.ParentFolder.UniqueId, spFolder.ContainingDocumentLibrary, spFolder.Name, spFolder.Url);

      // We don't want to drill into the special web (that contains list items) last created by the backup process
      if (pbFolder.IsSpecialListsFolder)
      {
        return pbFolder;
      }

      // Hide/filter out content in a web folder that is part of some arbitrarily created library/folder structure
      // The only web folders we show to the user are:
      //		* The 'Lists' folder which contains root level list items (only one 'Lists' folder permitted)
      //		* Any folder whose parent is a document library (these pseudo-folders represent the actual document libraries)
      
      foreach (SPFolder subSpFolder in spFolder.SubFolders)
      {
          var parentList = subSpFolder.ParentListId;
          if (parentList.Equals(new Guid()))
          {
              // The name should be set for web folders that are valid list item roots
              if (!string.IsNullOrEmpty(subSpFolder.Name) && subSpFolder.Name.Equals("Lists"))
              {
                  pbFolder.SubFolders.Add(ConstructLivePBFolder(subSpFolder, parentWeb));
              }
          }
          else if(parentWeb.Lists[subSpFolder.ParentListId] is SPDocumentLibrary)
          {
              // actual document libraries can be shown to the user
              pbFolder.SubFolders.Add(ConstructLivePBFolder(subSpFolder, parentWeb));
          }
      }
      
      return pbFolder;
    }
  }
}
