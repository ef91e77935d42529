/*
 * Sets up the self-service feature's site collection: on activation it finds the permission list
 * through a shared helper and gives it its own permissions, working under the site's system
 * account. On installation it deploys timer jobs that apply the named layouts sitemap file across
 * the content service. Failures in either step are rethrown with the original exception text
 * wrapped in a resource message; deactivating and uninstalling do nothing.
 */
using System;
using System.Security.Permissions;
using System.Xml.XPath;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Melretro.Dorvetro.Application.SelfServiceCommon;
using Melretro.Dorvetro.Application.SelfServiceCommon.Properties;

namespace Melretro.Dorvetro.Application.SelfService
{
    public class FeatureReceiverClass : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPSite featureSite = properties.Feature.Parent as SPSite;
                SPUser sysUser = featureSite.SystemAccount;
                // Reopening the site with the system account's token lets the list changes succeed
                // whatever rights the activating user has.
                using (SPSite tempSite = new SPSite(featureSite.ID, sysUser.UserToken))
                {
                    tempSite.RootWeb.AllowUnsafeUpdates = true;
                    SPList list = Globals.findAndUpdatePermissionList(tempSite.RootWeb.Lists, Resources.EX_PERMISSIONS_LIST_NOT_FOUND);
                    // Passing false breaks inheritance without copying the parent web's role
                    // assignments onto the list.
                    list.BreakRoleInheritance(false);
                    list.Update();
                    tempSite.RootWeb.AllowUnsafeUpdates = false;
                }
            }
            catch (Exception ex)
            {
                // Only the inner exception's text is kept, inside the new message; the exception
                // object itself is not attached.
                throw new Exception(String.Format(Resources.EX_FEATURE_ACTIVATION, ex.ToString()));
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {

        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            try
            {
                UpdateLayoutsSitemapTimerJob.DeployUpdateTimerJobs(SPWebService.ContentService,
                                                                   "layouts.sitemap.MelretroSelfServiceRecovery.xml");
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format(Resources.EX_FEATURE_INSTALLATION, ex.ToString()));
            }
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {

        }
    }
}
