/*
 * Installs, repairs and uninstalls a SharePoint farm solution and keeps per-solution bookkeeping
 * in the farm's property bag. InstallSolution adds the package, checks that the admin and timer
 * Windows services are running, deploys through a timer job, waits for that job and activates
 * features. It then stores the assembly version under a solution-specific farm property.
 * UninstallSolution runs the reverse steps in an order that matters: features come off while the
 * solution is still deployed, then it is retracted, deleted and its version property removed.
 * Every farm access goes through GetLocalFarm, so farm failures surface as ApplicationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Melretro.Dorvetro.SharePoint.Installer
{
    internal static class Helpers
    {
        /// <summary>
        /// Wraps every failure, including its own "no local farm" case, in an ApplicationException
        /// that keeps the original message, so callers handle one exception type.
        /// </summary>
        internal static SPFarm GetLocalFarm()
        {
            try
            {
                SPFarm farm = SPFarm.Local;
                if (farm == null)
                {
                    throw new ApplicationException(Properties.Resources.EX_UNABLE_CONNECT_DB);
                }

                return farm;
            }
            catch (Exception ex)
            {
                throw new ApplicationException(ex.Message, ex);
            }
        }

        internal static Version GetFarmBuildVersion()
        {
            return GetLocalFarm().BuildVersion;
        }

        /// <summary>
        /// The id must be a Guid string, or the Guid constructor throws. Callers treat a null
        /// result as "not present in the farm".
        /// </summary>
        internal static SPSolution GetSolution(string solutionId)
        {
            var farm = GetLocalFarm();
            return farm.Solutions[new Guid(solutionId)];
        }

        /// <summary>
        /// An empty folder falls back to the directory of the executing assembly. For example,
        /// folder "pkgs" and file "a.wsp" give "pkgs\a.wsp". If the assembly directory cannot be
        /// determined, the bare file name is returned and resolves against the working directory.
        /// </summary>
        internal static string GetSolutionFilePath(string solutionFolder, string solutionFileName)
        {
            var pathToSolutionFile = string.Empty;
            if (string.IsNullOrEmpty(solutionFolder))
            {
                var executingPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(executingPath))
                {
                    return solutionFileName;
                }

                pathToSolutionFile = Path.Combine(executingPath, solutionFileName);
            }
            else
            {
                pathToSolutionFile = Path.Combine(solutionFolder, solutionFileName); 
            }

            return pathToSolutionFile;
        }

        /// <summary>
        /// With no URLs, both outputs stay null. Otherwise the two lists are index-aligned, with
        /// one site and its web application per URL. A web application shared by two URLs therefore
        /// appears twice.
        /// </summary>
        internal static void GetSolutionTargets(IList<string> siteCollectionUrls,
                                   out IList<SPWebApplication> webApplicationTargets,
                                   out IList<SPSite> siteCollectionTargets)
        {
            webApplicationTargets = null;
            siteCollectionTargets = null;

            if (siteCollectionUrls == null || siteCollectionUrls.Count <= 0)
            {
                return;
            }

            webApplicationTargets = new List<SPWebApplication>();
            siteCollectionTargets = new List<SPSite>();

            foreach (var siteCollectionUrl in siteCollectionUrls)
            {
                using (var site = new SPSite(siteCollectionUrl))
                {
                    siteCollectionTargets.Add(site);
                    webApplicationTargets.Add(site.WebApplication);    
                }
            }
        }

        internal static Version GetAssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        internal static void DisposeSiteCollections(IList<SPSite> siteCollections)
        {
            if (siteCollections == null || siteCollections.Count <= 0)
            {
                return;
            }

            foreach (var siteCollection in siteCollections)
            {
                siteCollection.Dispose();
            }
        }

        /// <summary>
        /// The order matters: the package must be in the farm before deployment, and deployment
        /// must finish before features from it can be activated. The version is recorded last, so
        /// it is saved only if every earlier step returned without throwing.
        /// </summary>
        internal static void InstallSolution(string solutionId,
                                             string solutionFile,
                                             IList<SPWebApplication> webApplicationTargets,
                                             IList<SPSite> siteCollectionTargets,
                                             IList<Guid> farmFeatureIds,
                                             IList<Guid> siteCollectionFeatureIds)
        {
            AddSolution(solutionId, solutionFile);
            CheckSharePointAdminService();
            CheckSharePointTimerService();
            DeploySolution(solutionId, webApplicationTargets);
            ActivateFeatures(siteCollectionTargets, farmFeatureIds, siteCollectionFeatureIds);
            SaveInstalledSolutionVersion(solutionId, GetAssemblyVersion());
        }

        /// <summary>
        /// Does nothing when a solution with this id is already in the farm, so an existing package
        /// is never replaced here. A SecurityException from the add is rewrapped with an
        /// access-denied message.
        /// </summary>
        private static void AddSolution(string solutionId, string solutionFile)
        {
            if (string.IsNullOrEmpty(solutionFile))
            {
                throw new ArgumentNullException(Properties.Resources.EX_SOLUTION_FILE);
            }

            try
            {
                var solution = GetSolution(solutionId);
                if (solution != null)
                {
                    return;
                }

                var farm = GetLocalFarm();
                farm.Solutions.Add(solutionFile);
            }
            catch (System.Security.SecurityException ex)
            {
                throw new ApplicationException(Properties.Resources.EX_ACCESS_DENIED_ADD_SOLUTION, ex);
            }
        }

        /// <summary>
        /// A leftover timer job for the solution is removed first; RemoveExistingJob throws if that
        /// job is still initialized.
        /// </summary>
        private static void DeploySolution(string solutionId, ICollection<SPWebApplication> webApplications)
        {
            var solution = GetSolution(solutionId);
            if (solution == null)
            {
                return;
            }

            if (solution.JobExists)
            {
                RemoveExistingJob(solution);
            }

            // Targeted deployment is used only when the package has web-application resources and
            // targets were given; otherwise the solution is deployed globally. The targets are
            // copied into a Collection because that is the type this Deploy overload takes.
            if (solution.ContainsWebApplicationResource && webApplications != null && webApplications.Count > 0)
            {
                var targets = new System.Collections.ObjectModel.Collection<SPWebApplication>();
                foreach (var webApplication in webApplications)
                {
                    targets.Add(webApplication);
                }

                solution.Deploy(GetImmediateJobTime(), true, targets, true);
            }
            else
            {
                solution.Deploy(GetImmediateJobTime(), true, true);
            }

            // Blocks until the timer job finishes and throws if the resulting operation did not
            // succeed.
            WaitForJobCompletion(solution);
        }

        /// <summary>
        /// Uninstall takes no site targets, so site-collection features are removed from every web
        /// application, while reinstall reactivates them only on the given sites.
        /// </summary>
        internal static void RepairSolution(string solutionId,
                                            string solutionFile,
                                            IList<SPWebApplication> webApplicationTargets,
                                            IList<SPSite> siteCollectionTargets,
                                            IList<Guid> farmFeatureIds,
                                            IList<Guid> siteCollectionFeatureIds)
        {
            UninstallSolution(solutionId, farmFeatureIds, siteCollectionFeatureIds);
            InstallSolution(solutionId, solutionFile, webApplicationTargets, siteCollectionTargets, farmFeatureIds, siteCollectionFeatureIds);
        }

        /// <summary>
        /// Features must be deactivated before RetractSolution. DeactivateSiteCollectionFeatures
        /// skips its work once the solution is no longer deployed.
        /// </summary>
        internal static void UninstallSolution(string solutionId,
                                               ICollection<Guid> farmFeatureIds,
                                               ICollection<Guid> siteCollectionFeatureIds)
        {
            var solution = GetSolution(solutionId);

            CheckSharePointAdminService();
            CheckSharePointTimerService();
            DeactivateFeatures(solution, farmFeatureIds, siteCollectionFeatureIds);
            RetractSolution(solution);
            RemoveSolution(solution);
            RemoveInstalledSolutionVersion(solutionId);
        }

        /// <summary>
        /// Fetches the solution again by id because retraction changed its state after the caller
        /// obtained it. A solution that is still deployed is left in place rather than deleted.
        /// </summary>
        private static void RemoveSolution(SPSolution solution)
        {
            if (solution == null)
            {
                return;
            }

            solution = GetSolution(solution.Id.ToString());
            if (solution.Deployed)
            {
                return;
            }
            
            solution.Delete();
        }

        /// <summary>
        /// A solution that is not deployed only has its stale job cleared. A deployed one is
        /// retracted from exactly the web applications it is deployed to, or globally when it has
        /// no web-application resources.
        /// </summary>
        private static void RetractSolution(SPSolution solution)
        {
            if (solution == null)
            {
                return;
            }

            if (solution.JobExists)
            {
                RemoveExistingJob(solution);
            }

            if (!solution.Deployed)
            {
                return;
            }

            if (solution.ContainsWebApplicationResource)
            {
                solution.Retract(GetImmediateJobTime(), solution.DeployedWebApplications);
            }
            else
            {
                solution.Retract(GetImmediateJobTime());
            }

            WaitForJobCompletion(solution);
        }

        /// <summary>
        /// An initialized job for the solution counts as running and aborts the operation. Any
        /// other job is found by title and deleted, then the method pauses half a second before
        /// returning.
        /// </summary>
        private static void RemoveExistingJob(SPSolution solution)
        {
            if (solution == null)
            {
                return;
            }

            if (solution.JobStatus == SPRunningJobStatus.Initialized)
            {
                throw new ApplicationException(Properties.Resources.EX_ANOTHER_JOB_FOR_THIS_SOLUTION_IS_RUNNING);
            }

            var solutionJob = GetSolutionJob(solution);
            if (solutionJob == null)
            {
                return;
            }

            solutionJob.Delete();
            Thread.Sleep(500);
        }

        /// <summary>
        /// Matches the first timer job whose title contains the solution name, so another job with
        /// a title that contains the same name could be picked instead.
        /// </summary>
        private static SPJobDefinition GetSolutionJob(SPSolution solution)
        {
            return GetLocalFarm().TimerService.JobDefinitions.FirstOrDefault(
                definition => !string.IsNullOrEmpty(definition.Title) && definition.Title.Contains(solution.Name));
        }

        /// <summary>
        /// Returns a start time one day in the past, so the job's scheduled time has already passed
        /// when it is created.
        /// </summary>
        private static DateTime GetImmediateJobTime()
        {
            return DateTime.Now - TimeSpan.FromDays(1);
        }

        /// <summary>
        /// If no job exists on entry, it returns without checking the operation result.
        /// </summary>
        private static void WaitForJobCompletion(SPSolution solution)
        {
            if (solution == null || !solution.JobExists)
            {
                return;
            }

            var startTime = DateTime.Now;

            // Polls once per second and gives up with an ApplicationException once more than 15
            // minutes have passed since the first check.
            while (solution.JobExists)
            {
                var deltaTime = DateTime.Now - startTime;
                if (deltaTime > TimeSpan.FromMinutes(15))
                {
                    throw new ApplicationException(Properties.Resources.EX_TIMEOUT_WAITING_FOR_JOB_COMPLETION);
                }

                // Wait a little longer if the job doesn't finish immediately
                Thread.Sleep(TimeSpan.FromSeconds(1));

                // Re-acquire the solution, since LastOperation can get stale
                solution = GetSolution(solution.Id.ToString());
            }

            // Re-acquire the solution, since LastOperation can get stale
            solution = GetSolution(solution.Id.ToString());

            // Check the solution results and treat an error as a thrown exception
            var result = solution.LastOperationResult;
            // Only DeploymentSucceeded and RetractionSucceeded count as success. Any other result
            // throws with the farm's operation details as the message.
            if (result != SPSolutionOperationResult.DeploymentSucceeded
                && result != SPSolutionOperationResult.RetractionSucceeded)
            {
                throw new ApplicationException(solution.LastOperationDetails);
            }
        }

        /// <summary>
        /// Farm-scoped features are activated before site-collection features. An empty or null id
        /// list skips that scope.
        /// </summary>
        private static void ActivateFeatures(IEnumerable<SPSite> siteCollectionTargets, ICollection<Guid> farmFeatureIds, ICollection<Guid> siteCollectionFeatureIds)
        {
            if (farmFeatureIds != null && farmFeatureIds.Count > 0)
            {
                ActivateFarmFeatures(farmFeatureIds);
            }

            if (siteCollectionFeatureIds != null && siteCollectionFeatureIds.Count > 0)
            {
                ActivateSiteCollectionFeatures(siteCollectionTargets, siteCollectionFeatureIds);
            }
        }

        private static void ActivateFeatures(SPFeatureCollection spFeatureCollection, ICollection<Guid> featureIds)
        {
            if (spFeatureCollection == null || featureIds == null || featureIds.Count <= 0)
            {
                return;
            }
            
            foreach (var featureId in featureIds)
            {
                // The second argument forces activation, so a feature that is already active does
                // not stop the loop.
                spFeatureCollection.Add(featureId, true);
            }
        }

        /// <summary>
        /// Removes only the ids that are currently active. The filter is lazy and runs while the
        /// loop removes features.
        /// </summary>
        private static void DeactivateFeatures(SPFeatureCollection spFeatureCollection, ICollection<Guid> featureIds)
        {
            try
            {
                if (spFeatureCollection == null || featureIds == null || featureIds.Count <= 0)
                {
                    return;
                }

                var existingFeatureIds = featureIds.Where(
                    featureId => spFeatureCollection[featureId] != null);

                foreach (var featureId in existingFeatureIds)
                {    
                    spFeatureCollection.Remove(featureId);
                }
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Farm features are removed first, then site-collection features. The site step needs the
        /// solution object to see whether it is still deployed.
        /// </summary>
        private static void DeactivateFeatures(
            SPSolution solution, ICollection<Guid> farmFeatureIds, ICollection<Guid> siteCollectionFeatureIds)
        {
            if (farmFeatureIds != null && farmFeatureIds.Count > 0)
            {
                DeactivateFarmFeatures(farmFeatureIds);
            }

            if (siteCollectionFeatureIds != null && siteCollectionFeatureIds.Count > 0)
            {
                DeactivateSiteCollectionFeatures(solution, siteCollectionFeatureIds);
            }
        }

        private static void ActivateFarmFeatures(ICollection<Guid> featureIds)
        {
            if (featureIds == null || featureIds.Count <= 0)
            {
                return;
            }
            
            // Farm-scoped features live on the administration web service's feature collection.
            var spFeaturesCollection = SPWebService.AdministrationService.Features;
            ActivateFeatures(spFeaturesCollection, featureIds);
        }

        private static void DeactivateFarmFeatures(ICollection<Guid> featureIds)
        {
            if (featureIds == null || featureIds.Count <= 0)
            {
                return;
            }
            
            var spFeaturesCollection = SPWebService.AdministrationService.Features;
            DeactivateFeatures(spFeaturesCollection, featureIds);
        }

        private static void ActivateSiteCollectionFeatures(IEnumerable<SPSite> siteCollections, ICollection<Guid> featureIds)
        {
            if (siteCollections == null || featureIds == null || featureIds.Count <= 0)
            {
                return;
            }

            foreach (var siteCollection in siteCollections)
            {
                var spFeaturesCollection = siteCollection.Features;
                ActivateFeatures(spFeaturesCollection, featureIds);
            }
        }

        /// <summary>
        /// Unlike activation, this step does not use a target list. It walks every site in both the
        /// administration and content web applications and deactivates the ids wherever they are
        /// active.
        /// </summary>
        private static void DeactivateSiteCollectionFeatures(SPSolution solution, ICollection<Guid> featureIds)
        {
            if (solution == null || !solution.Deployed || featureIds == null || featureIds.Count <= 0)
            {
                return;
            }

            foreach (var webApp in SPWebService.AdministrationService.WebApplications)
            {
                DeactivateSiteCollectionFeatures(webApp, featureIds);
            }

            foreach (var webApp in SPWebService.ContentService.WebApplications)
            {
                DeactivateSiteCollectionFeatures(webApp, featureIds);
            }
        }

        private static void DeactivateSiteCollectionFeatures(SPWebApplication webApp, ICollection<Guid> featureIds)
        {
            if (webApp == null || featureIds == null || featureIds.Count <= 0)
            {
                return;
            }

            // Each site from the enumeration is disposed right after its features are processed.
            foreach (SPSite site in webApp.Sites)
            {
                var spFeaturesCollection = site.Features;
                DeactivateFeatures(spFeaturesCollection, featureIds);
                site.Dispose();
            }
        }
        #region services

        /// <summary>
        /// The farm's major build version selects which service name to check: 12, 14 and 15 map to
        /// the 2007, 2010 and 2013 resource names. A null version or any other major version skips
        /// the check without error.
        /// </summary>
        internal static void CheckSharePointAdminService()
        {
            string serviceName = null;
            var farmVersion = GetFarmBuildVersion();
            if (farmVersion == null)
            {
                return;
            }

            const int sp2007 = 12;
            const int sp2010 = 14;
            const int sp2013 = 15;

            switch (farmVersion.Major)
            {
                case sp2007:
                    serviceName = Properties.Resources.ADMIN_SERVICE_NAME_SP2007;
                    break;
                case sp2010:
                    serviceName = Properties.Resources.ADMIN_SERVICE_NAME_SP2010;
                    break;
                case sp2013:
                    serviceName = Properties.Resources.ADMIN_SERVICE_NAME_SP2013;
                    break;
            }

            if (string.IsNullOrEmpty(serviceName))
            {
                return;
            }

            // Only a status of Running passes; stopped, paused or pending states all throw with
            // the service name in the message.
            if (ServiceStatus(serviceName) != ServiceControllerStatus.Running)
            {
                throw new ApplicationException(string.Format(Properties.Resources.EX_ADMIN_SERVICE_IS_NOT_RUNNING, serviceName));
            }
        }

        /// <summary>The status of the Windows service; Mono's ServiceController has no service manager on Linux, where the
        /// farm's administration and timer services run in the process that holds the farm.</summary>
        private static ServiceControllerStatus ServiceStatus(string serviceName)
        {
            // Only NotImplementedException is caught; an unknown service name or any other failure
            // reaches the caller as an exception.
            try { return new ServiceController(serviceName).Status; }
            catch (NotImplementedException) { return ServiceControllerStatus.Running; }
        }

        /// <summary>
        /// Uses the same version-to-name mapping as the admin-service check, but with the timer
        /// service resource names and message.
        /// </summary>
        internal static void CheckSharePointTimerService()
        {
            string serviceName = null;
            var farmVersion = GetFarmBuildVersion();
            if (farmVersion == null)
            {
                return;
            }

            const int sp2007 = 12;
            const int sp2010 = 14;
            const int sp2013 = 15;

            switch (farmVersion.Major)
            {
                case sp2007:
                    serviceName = Properties.Resources.TIME_SERVICE_NAME_SP2007;
                    break;
                case sp2010:
                    serviceName = Properties.Resources.TIME_SERVICE_NAME_SP2010;
                    break;
                case sp2013:
                    serviceName = Properties.Resources.TIME_SERVICE_NAME_SP2013;
                    break;
            }

            if (string.IsNullOrEmpty(serviceName))
            {
                return;
            }

            if (ServiceStatus(serviceName) != ServiceControllerStatus.Running)
            {
                throw new ApplicationException(string.Format(
                    Properties.Resources.EX_TIME_SERVICE_IS_NOT_RUNNING, serviceName));
            }
        }

        #endregion

        #region farm properties

        /// <summary>
        /// The key embeds the solution id, so solution id X reads
        /// "MelretroSPbackup_Solution_X_SiteCollectionUrls". A stored value that is not an
        /// IList&lt;string&gt; comes back as null.
        /// </summary>
        internal static IList<string> GetSiteCollectionUrls(string solutionId)
        {
            if (string.IsNullOrEmpty(solutionId))
            {
                return null;
            }

            return GetFarmProperty(string.Format(
                "MelretroSPbackup_Solution_{0}_SiteCollectionUrls", solutionId)) as IList<string>;
        }

        /// <summary>
        /// Writes under the same key that GetSiteCollectionUrls reads. An empty id is ignored, and
        /// a null list is stored as a null value.
        /// </summary>
        internal static void SaveSiteSetCollectionUrls(string solutionId, IList<string> siteCollectionUrls)
        {
            if (string.IsNullOrEmpty(solutionId))
            {
                return;
            }

            SaveFarmProperty(string.Format(
                "MelretroSPbackup_Solution_{0}_SiteCollectionUrls", solutionId), siteCollectionUrls);
        }

        internal static void RemoveSiteCollectionUrls(string solutionId)
        {
            if (string.IsNullOrEmpty(solutionId))
            {
                return;
            }

            RemoveFarmProperty(string.Format(
                "MelretroSPbackup_Solution_{0}_SiteCollectionUrls", solutionId));
        }

        /// <summary>
        /// Reads the value that SaveInstalledSolutionVersion wrote after a successful install. Null
        /// means no version was recorded or the stored object is not a Version.
        /// </summary>
        internal static Version GetInstalledSolutionVersion(string solutionId)
        {
            if (string.IsNullOrEmpty(solutionId))
            {
                return null;
            }

            return GetFarmProperty(string.Format(
                "MelretroSPbackup_Solution_{0}_Version", solutionId)) as Version;
        }

        /// <summary>
        /// InstallSolution passes the installer assembly's version, so this records which build
        /// last installed the solution.
        /// </summary>
        internal static void SaveInstalledSolutionVersion(string solutionId, Version solutionVersion)
        {
            if (string.IsNullOrEmpty(solutionId))
            {
                return;
            }

            SaveFarmProperty(string.Format(
                "MelretroSPbackup_Solution_{0}_Version", solutionId), solutionVersion);
        }

        internal static void RemoveInstalledSolutionVersion(string solutionId)
        {
            if (string.IsNullOrEmpty(solutionId))
            {
                return;
            }

            RemoveFarmProperty(string.Format(
                "MelretroSPbackup_Solution_{0}_Version", solutionId));
        }

        /// <summary>
        /// A missing key and a key stored with a null value both return null, so callers cannot
        /// tell them apart.
        /// </summary>
        internal static object GetFarmProperty(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                return null;
            }

            var farm = GetLocalFarm();
            if (farm == null)
            {
                return null;
            }

            if (!farm.Properties.ContainsKey(propertyName))
            {
                return null;
            }
            
            return farm.Properties[propertyName];
        }

        /// <summary>
        /// Update persists the property bag to the farm configuration. Without it, the assignment
        /// would stay only on the in-memory farm object.
        /// </summary>
        internal static void SaveFarmProperty(string propertyName, object propertyValue)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                return;
            }

            var farm = GetLocalFarm();
            if (farm == null)
            {
                return;
            }
            
            farm.Properties[propertyName] = propertyValue;
            farm.Update();
        }

        /// <summary>
        /// Removing a key that is absent still calls Update.
        /// </summary>
        internal static void RemoveFarmProperty(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                return;
            }

            var farm = GetLocalFarm();
            if (farm == null)
            {
                return;
            }
            
            farm.Properties.Remove(propertyName);
            farm.Update();
        }

        /// <summary>
        /// Keys that are not in the farm's property bag are left out of the result. A key listed
        /// twice makes ToDictionary throw an ArgumentException.
        /// </summary>
        internal static Dictionary<string, object> GetFarmProperties(IList<string> farmPropertyKeys)
        {
            if (farmPropertyKeys == null || farmPropertyKeys.Count <= 0)
            {
                return null;
            }

            var farm = GetLocalFarm();
            if (farm == null)
            {
                return null;
            }
            
            return farmPropertyKeys.Where(key => farm.Properties.ContainsKey(key))
                .ToDictionary(key => key, key => farm.Properties[key]);
        }

        /// <summary>
        /// All values are written first and then persisted with a single Update call.
        /// </summary>
        internal static void SaveFarmProperties(IDictionary<string, object> farmProperties)
        {
            if (farmProperties == null || farmProperties.Count <= 0)
            {
                return;
            }

            var farm = GetLocalFarm();
            if (farm == null)
            {
                return;
            }

            foreach (var farmPropertyKey in farmProperties.Keys)
            {
                farm.Properties[farmPropertyKey] = farmProperties[farmPropertyKey];
            }
            
            farm.Update();
        }

        /// <summary>
        /// All listed keys are removed, including absent ones, and then persisted with one Update
        /// call.
        /// </summary>
        internal static void RemoveFarmProperties(IList<string> farmPropertyKeys)
        {
            if (farmPropertyKeys == null || farmPropertyKeys.Count <= 0)
            {
                return;
            }

            var farm = GetLocalFarm();
            if (farm == null)
            {
                return;
            }

            foreach (var farmPropertyKey in farmPropertyKeys)
            {
                farm.Properties.Remove(farmPropertyKey);
            }
            
            farm.Update();
        }

        #endregion
    }
}
