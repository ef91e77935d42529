/*
 * Restores a site collection from a partial backup and creates subwebs under an existing web. When
 * overwrite is set, PopulateSPSite reads the root web catalog, plus any related differential
 * catalog, and uses it to repopulate the site's solution catalog. It then adds the backed-up user
 * solutions with their features, activates the remaining site collection features with their
 * dependencies first, and finally writes the quota and site properties. All SharePoint access goes
 * through the shared SPDisposableObjectWrapper.Instance, whose SPSite and SPWeb are the current
 * targets. Activation failures become warnings in OperationMessages and do not abort the restore.
 */
using System;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
    internal sealed partial class SPObjectBuilder : IDisposable
    {
        /// <summary>
        /// Does nothing unless overwrite is true. Otherwise the steps run in a fixed order: first
        /// the gallery list content, then solutions and their features, then all features, and last
        /// the site settings.
        /// </summary>
        internal void PopulateSPSite(InternalPBSite pbSite, bool overwrite, ListItemRemappingTable listItemTable)
        {
            // Without overwrite, the existing site collection is left completely untouched,
            // including its features, quota and properties.
            if (!overwrite) return;
            Logger.Instance.Verbose(String.Format("Populating site collection {0}", pbSite.Name));

            // INIT catalog data to populate
            InternalPBWeb pbRootWeb = null;
            // Stays null when there is no related differential, or when the differential set has
            // no catalog file for the root web.
            InternalPBWeb pbRestoreRootWebDifferential = null;
            InternalPBList solutionsGallery = null;
            InternalPBList solutionsGalleryDifferential = null;
            // Stays null when the backup recorded no solution gallery. That null later skips the
            // whole solution activation block.
            SPList spFarmSolutons = null;

            // The finally block releases the catalog objects even when population throws. There is
            // no catch, so an exception still leaves the method and skips everything after it.
            try
            {
                // Site collection corresponding special lists
                //  http://office.microsoft.com/en-gb/sharepoint-foundation-help/hidden-lists-in-sharepoint-HA010203887.aspx#hidden-lists-in-sharepoint

                #region populate root web (catalog data to load)
                // get SPRootWeb info
                // spWeb = This method will always set the current web to the site collection root web to ensure that it is reopened when necessary.
                SPDisposableObjectWrapper.Instance.SPWeb = SPDisposableObjectWrapper.Instance.SPSite.RootWeb;
                // Read from the main backup set. Its SolutionsGalleryListId decides whether a
                // gallery is restored; Guid.Empty means none.
                pbRootWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(
                    restoreEngine, this,
                    restoreEngine.RestoreConfig.BackupSetDirectory,
                    pbSite.RootWeb
                );

                // A differential root web is loaded only if the configuration names one and its
                // catalog file actually exists in that directory.
                if (restoreEngine.RestoreConfig.HasRelatedDifferential && PartialBackupSetHelper.CatalogFileExists(restoreEngine.StorageSession, restoreEngine.RestoreConfig.RelatedDifferentialBackupSetDirectory, pbSite.RootWeb))
                {
                    pbRestoreRootWebDifferential = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(
                        restoreEngine, this,
                        restoreEngine.RestoreConfig.RelatedDifferentialBackupSetDirectory,
                        pbSite.RootWeb
                    );
                }

                // get SolutionsGallery list (Guid.Empty if not set, initialized to Guid.Empty)
                Guid solutionsGalleryId = pbRootWeb.SolutionsGalleryListId;
                // restore Solution Gallery list depending on if there is a Feature depending on the list's ContentType
                if (!solutionsGalleryId.Equals(Guid.Empty))
                {
                    // populate Solution Gallery PBList from catalog file
                    solutionsGallery = (InternalPBList)PartialBackupSetHelper.ReadFullCatalogFile(
                                        restoreEngine, this,
                                        restoreEngine.RestoreConfig.BackupSetDirectory,
                                        pbRootWeb.SolutionsGalleryListId
                    );
                    // load differential ListInfo
                    if (restoreEngine.RestoreConfig.HasRelatedDifferential && pbRestoreRootWebDifferential != null && pbRestoreRootWebDifferential.Lists != null && pbRestoreRootWebDifferential.Lists.Contains(solutionsGallery.Id))
                    {
                        // The gallery differential is read only when the differential root web
                        // lists the gallery's id. Otherwise PopulateSPList receives null for it.
                        solutionsGalleryDifferential = (InternalPBList)PartialBackupSetHelper.ReadFullCatalogFile(
                                        restoreEngine, this,
                                        restoreEngine.RestoreConfig.RelatedDifferentialBackupSetDirectory,
                                        solutionsGallery.Id
                        );
                    }

                    // get current SPSite solution catalog
                    spFarmSolutons = SPDisposableObjectWrapper.Instance.SPSite.GetCatalog(SPListTemplateType.SolutionCatalog);
                    // populate it just like any other SPList
                    PopulateSPList(spFarmSolutons, solutionsGallery, solutionsGalleryDifferential, true);
                    // NOTE: in the dependency order ...
                    // populate its dependent objects just like any other SPWeb, 
                    // having in mind that just Content Types, Fields and Site Collection Features go here
                    PopulateSPListDependentObjects(ref spFarmSolutons, solutionsGallery, solutionsGalleryDifferential, pbRootWeb, true, listItemTable);
                }
                #endregion
            }
            finally
            {
                // The backup catalog objects are disposed here. spFarmSolutons is a live SPList
                // and is kept for the solution step below.
                if (pbRootWeb != null) pbRootWeb.Dispose();
                if (pbRestoreRootWebDifferential != null) pbRestoreRootWebDifferential.Dispose();
                if (solutionsGallery != null) solutionsGallery.Dispose();
                if (solutionsGalleryDifferential != null) solutionsGalleryDifferential.Dispose();
            }

            #region process solutions
            // Runs only when a gallery was restored above; otherwise no user solution is
            // activated.
            if (spFarmSolutons != null)
            {
                // activate all solutions in the solution gallery
                foreach (var pbSolution in pbSite.UserSolutions)
                {
                    // Each solution has its own try, so one failure records a warning and the loop
                    // moves on to the next solution.
                    try
                    {
                        // Gallery items are matched to the backed-up solution by exact,
                        // case-sensitive Name equality.
                        foreach (SPListItem spItem in spFarmSolutons.Items)
                        {
                            if (spItem.Name.Equals(pbSolution.Name))
                            {
                                // The matching gallery item's ID is passed to Solutions.Add. The
                                // returned object is disposed right away by the using block.
                                using (var userSolution = SPDisposableObjectWrapper.Instance.SPSite.Solutions.Add(((SPItem)spItem).ID))
                                {
                                    // deploy any related feature
                                    foreach (InternalPBFeature pbFeature in pbSite.Features)
                                    {
                                        // Only features whose SolutionId is this solution's Id are
                                        // activated here, straight after the solution itself is
                                        // added.
                                        if (pbFeature.SolutionId.Equals(pbSolution.Id))
                                        {
                                            ActivateFeature(pbFeature, pbSite.Features);
                                        }
                                    }

                                    // Stops at the first matching item. If no item matches, the
                                    // solution is skipped with no message.
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The warning reuses code 1320093, the same code ActivateFeature uses for
                        // feature failures.
                        String message = String.Format("Could not activate solution {0} ({1}) in site collection {2} because of: {3}", pbSolution.DisplayName, pbSolution.Id, SPDisposableObjectWrapper.Instance.SPSite.RootWeb.Name, ex.Message);
                        this.OperationMessages.Add(new OperationMessage(1320093, message, OperationMessageLevel.Warning));
                        Logger.Instance.Debug(message, ex);
                    }
                }
            }
            #endregion
            #region populate site collection features
            // http://en.share-gate.com/blog/how-to-get-back-lost-features-sharepoint-restore
            foreach (InternalPBFeature pbFeature in pbSite.Features)
            {
                // Every backed-up feature is passed in again. ActivateFeature skips any that are
                // already active, including those activated in the solution loop.
                ActivateFeature(pbFeature, pbSite.Features);
            }
            #endregion
            #region populate site collection
            // Called once solutions and features are done and before any site property below is
            // written.
            SPDisposableObjectWrapper.Instance.RecycleSPSite();

            // Portal name and uri
            try
            {
                // Any exception from the portal settings is swallowed, leaving them as they were.
                // The steps that follow still run.
                SPDisposableObjectWrapper.Instance.SPSite.PortalName = pbSite.PortalName;
                SPDisposableObjectWrapper.Instance.SPSite.PortalUrl = pbSite.PortalUrl;
            }
            catch
            {
            }

            // Syndication
            SPDisposableObjectWrapper.Instance.SPSite.SyndicationEnabled = pbSite.SyndicationEnabled;

            // Quota
            if (pbSite.Quota.QuotaId != 0)
            {
                // The template is looked up by name in the farm content service. A null result
                // means no template with that name exists.
                SPQuotaTemplate spQuotaTemplate = SPWebService.ContentService.QuotaTemplates[pbSite.Quota.QuotaTemplateName];
                bool isNewQuotaTemplate = spQuotaTemplate == null;
                // A missing template is created with the backed-up name. An existing one with the
                // same name is updated in place, so its limits change for every site that uses it.
                if (isNewQuotaTemplate) spQuotaTemplate = new SPQuotaTemplate { Name = pbSite.Quota.QuotaTemplateName };
                spQuotaTemplate.InvitedUserMaximumLevel = pbSite.Quota.InvitedUserMaximumLevel;
                spQuotaTemplate.StorageMaximumLevel = pbSite.Quota.StorageMaximumLevel;
                spQuotaTemplate.StorageWarningLevel = pbSite.Quota.StorageWarningLevel;
                // Only a newly built template is added to the farm collection before being
                // assigned to this site.
                if (isNewQuotaTemplate) SPWebService.ContentService.QuotaTemplates.Add(spQuotaTemplate);
                SPDisposableObjectWrapper.Instance.SPSite.Quota = spQuotaTemplate;
            }
            else
            {
                // A QuotaId of 0 means no named template. The backed-up limits are copied into the
                // site's current quota object, which is then assigned back.
                SPQuota spQuota = SPDisposableObjectWrapper.Instance.SPSite.Quota;
                spQuota.InvitedUserMaximumLevel = pbSite.Quota.InvitedUserMaximumLevel;
                spQuota.StorageMaximumLevel = pbSite.Quota.StorageMaximumLevel;
                spQuota.StorageWarningLevel = pbSite.Quota.StorageWarningLevel;
                SPDisposableObjectWrapper.Instance.SPSite.Quota = spQuota;
            }

            // Site collection (SPSite) properties
            SPDisposableObjectWrapper.Instance.SPSite.AdministrationSiteType = pbSite.AdministrationSiteType;
            SPDisposableObjectWrapper.Instance.SPSite.AllowDesigner = pbSite.AllowDesigner;
            SPDisposableObjectWrapper.Instance.SPSite.AllowMasterPageEditing = pbSite.AllowMasterPageEditing;
            SPDisposableObjectWrapper.Instance.SPSite.AllowRevertFromTemplate = pbSite.AllowRevertFromTemplate;
            SPDisposableObjectWrapper.Instance.SPSite.AuditLogTrimmingCallout = pbSite.AuditLogTrimmingCallout;
            SPDisposableObjectWrapper.Instance.SPSite.AuditLogTrimmingRetention = pbSite.AuditLogTrimmingRetention;
            SPDisposableObjectWrapper.Instance.SPSite.ShowURLStructure = pbSite.ShowUrlStructure;
            SPDisposableObjectWrapper.Instance.SPSite.TrimAuditLog = pbSite.TrimAuditLog;
            SPDisposableObjectWrapper.Instance.SPSite.UserDefinedWorkflowsEnabled = pbSite.UserDefinedWorkflowsEnabled;
            SPDisposableObjectWrapper.Instance.SPSite.AllowExternalEmbedding = pbSite.AllowExternalEmbedding;
            // The four self-service upgrade settings are written only when the site's
            // CompatibilityLevel is exactly 14.
            if (SPDisposableObjectWrapper.Instance.SPSite.CompatibilityLevel == 14)
            {
                SPDisposableObjectWrapper.Instance.SPSite.AllowSelfServiceUpgrade = pbSite.AllowSelfServiceUpgrade;
                SPDisposableObjectWrapper.Instance.SPSite.AllowSelfServiceUpgradeEvaluation = pbSite.AllowSelfServiceUpgradeEvaluation;
                SPDisposableObjectWrapper.Instance.SPSite.InheritAllowSelfServiceUpgradeEvaluationSetting = pbSite.InheritAllowSelfServiceUpgradeEvaluationSetting;
                SPDisposableObjectWrapper.Instance.SPSite.InheritAllowSelfServiceUpgradeSetting = pbSite.InheritAllowSelfServiceUpgradeSetting;
            }
            SPDisposableObjectWrapper.Instance.SPSite.Archived = pbSite.Archived;
            SPDisposableObjectWrapper.Instance.SPSite.FileNotFoundUrl = pbSite.FileNotFoundUrl;
            SPDisposableObjectWrapper.Instance.SPSite.HideSystemStatusBar = pbSite.HideSystemStatusBar;
            SPDisposableObjectWrapper.Instance.SPSite.NeedsUpgrade = pbSite.NeedsUpgrade;
            SPDisposableObjectWrapper.Instance.SPSite.OutgoingEmailAddress = pbSite.OutgoingEmailAddress;
            SPDisposableObjectWrapper.Instance.SPSite.ShareByEmailEnabled = pbSite.ShareByEmailEnabled;
            SPDisposableObjectWrapper.Instance.SPSite.ShareByLinkEnabled = pbSite.ShareByLinkEnabled;
            #endregion
        }

        /// <summary>
        /// Activates a feature at site collection scope if it is not already present. Before that,
        /// it recursively activates each missing activation dependency, looked up in the same
        /// backed-up list. For example, if A depends on B and B depends on C, with none active, the
        /// order is C, then B, then A.
        /// </summary>
        private void ActivateFeature(InternalPBFeature feature, InternalPBFeatureList internalPBFeatureList)
        {
            // A feature that is already active is left alone, together with its dependencies.
            if (SPDisposableObjectWrapper.Instance.SPSite.Features[feature.Id] == null)
            {
                // A dependency's failure is caught inside its own recursive call, so the dependent
                // feature still tries to activate.
                try
                {
                    // Recursively run through the current feature's activation dependencies, and deploy these first if not present
                    foreach (Guid activationDependencyId in feature.ActivationDependencies)
                    {
                        // If deactivated
                        if (SPDisposableObjectWrapper.Instance.SPSite.Features[activationDependencyId] == null)
                        {
                            // get feature of id
                            InternalPBFeature activationDependencyFeature = internalPBFeatureList[activationDependencyId];
                            // activate first all its dependencies
                            ActivateFeature(activationDependencyFeature, internalPBFeatureList);
                        }
                    }
                    // activate
                    SPDisposableObjectWrapper.Instance.SPSite.Features.Add(feature.Id, true, feature.FeatureDefinitionScope);

                    // Logged only after Features.Add returns without throwing.
                    Logger.Instance.Verbose(String.Format("Feature {0} ({1}) activated on site collection {2}", feature.DisplayName, feature.Id, SPDisposableObjectWrapper.Instance.SPSite.RootWeb.Name));
                }
                catch (Exception ex)
                {
                    // The format arguments are the feature display name, the root web name, the
                    // machine name and the exception message.
                    String errorMessage = String.Format(ErrorMessages._1320093, feature.DisplayName, SPDisposableObjectWrapper.Instance.SPSite.RootWeb.Name, Environment.MachineName, ex.Message);
                    OperationMessages.Add(new OperationMessage(1320093, errorMessage, OperationMessageLevel.Warning));
                    Logger.Instance.Debug(errorMessage, ex);
                }
            }
        }


        #region create SPWeb
        /// <summary>
        /// Creates a subweb in a SPWeb from a InternalPBWeb.
        /// </summary>
        /// <param name="spParentWeb">The SPParentWeb to create.</param>
        /// <param name="internalPBWeb">The InternalPBWeb to create in the database.</param>
        internal void CreateSPWeb(SPWeb spParentWeb, InternalPBWeb internalPBWeb)
        {
            // Creates the subweb and makes it the wrapper's current SPWeb. The caller goes on to
            // use that web through the wrapper.
            Logger.Instance.Verbose(String.Format("Creating web site {0} with locale {1}...", internalPBWeb.Name, internalPBWeb.Locale));

            // check for a installed language the same as the webs one, if not use global
            uint lcid = (uint)SPRegionalSettings.GlobalServerLanguage.LCID;
            // check on SPRegionalSettings.GlobalInstalledLanguages for a running instance instead of SPRegionalSettings.InstalledLanguages
            foreach (SPLanguage language in SPRegionalSettings.GlobalInstalledLanguages)
            {
                // The backed-up locale is used only if a language pack for it is installed. For
                // example, a backup locale of 1036 with only 1033 installed, where 1033 is the
                // global language, creates the web with 1033.
                if (language.LCID.Equals(internalPBWeb.Locale.LCID))
                {
                    lcid = (uint)internalPBWeb.Locale.LCID;
                    break;
                }
            }
            // The last two arguments are useUniquePermissions and convertIfThere, both false. The
            // new web therefore inherits permissions, and the call does not convert an existing
            // folder at that URL.
            SPDisposableObjectWrapper.Instance.SPWeb = spParentWeb.Webs.Add(
                        internalPBWeb.GetSubwebUrl(),
                        internalPBWeb.Title,
                        internalPBWeb.Description,
                        lcid, // override to handle the difference there migth be between language pack included between installations
                        internalPBWeb.WebTemplateName,
                        false, false);
        }
        #endregion
    }
}
