/*
 * A SharePoint feature receiver that changes role inheritance on a permissions list when the
 * feature is activated or deactivated. On install it deploys timer jobs for a layouts sitemap
 * file. Each handler wraps any failure in a new Exception carrying the inner exception's full
 * text.
 */
using Melretro.Dorvetro.Application.SelfServiceCommon;
using Melretro.Dorvetro.Application.SelfServiceCommon.Properties;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using Properties = Melretro.Dorvetro.Application.SelfServiceCommon.Properties;

namespace Melretro.Dorvetro.Application.SelfService2013
{
  public class FeatureReceiverClass : SPFeatureReceiver
  {
    public override void FeatureActivated(SPFeatureReceiverProperties properties)
    {
      try
      {
        // If the feature's parent is not an SPSite, the cast gives null and the next line throws,
        // which the catch wraps.
        SPSite parent = properties.Feature.Parent as SPSite;
        SPUser systemAccount = parent.SystemAccount;
        // Reopening the site with the system account's user token makes the list changes run with
        // that account's rights, not the activating user's.
        using (SPSite restrictedSite = new SPSite(parent.ID, systemAccount.UserToken))
        {
          restrictedSite.RootWeb.AllowUnsafeUpdates = true;
          SPList list = restrictedSite.RootWeb.Lists["Brabefen SharePoint Backup Self-Service Recovery Users 2013"];
          // Passing false gives the list unique permissions without copying the parent's role
          // assignments.
          list.BreakRoleInheritance(false);
          list.Update();
          restrictedSite.RootWeb.AllowUnsafeUpdates = false;
        }        
      }
      catch (Exception exception)
      {
        throw new Exception(string.Format(Properties.Resources.EX_FEATURE_ACTIVATION, exception.ToString()));
      }
    }

    public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
    {
      try
      {
        SPSite parent = properties.Feature.Parent as SPSite;
        SPUser systemAccount = parent.SystemAccount;
        using (SPSite restrictedSite = new SPSite(parent.ID, systemAccount.UserToken))
        {
          restrictedSite.RootWeb.AllowUnsafeUpdates = true;
          SPList list = Globals.findAndUpdatePermissionList(restrictedSite.RootWeb.Lists,
                                                            Properties.Resources.EX_PERMISSIONS_LIST_NOT_FOUND);
          // Passing true copies the parent's role assignments into the list's own permissions.
          list.BreakRoleInheritance(true);
          list.Update();
          restrictedSite.RootWeb.AllowUnsafeUpdates = false;
        }
      }
      catch (Exception exception)
      {
        throw new Exception(string.Format("Feature Deactivating: {0}", exception.ToString()));
      }
    }

    public override void FeatureInstalled(SPFeatureReceiverProperties properties)
    {
      try
      {
        UpdateLayoutsSitemapTimerJob.DeployUpdateTimerJobs(SPWebService.ContentService, "layouts.sitemap.MelretroSelfServiceRecovery.xml");
      }
      catch (Exception exception)
      {
        throw new Exception(string.Format(Properties.Resources.EX_FEATURE_INSTALLATION, exception.ToString()));
      }
    }
   
    /// <summary>
    /// Uninstalling does nothing, so timer jobs deployed at install are not removed here.
    /// </summary>
    public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
    {       
    }
  }
}
