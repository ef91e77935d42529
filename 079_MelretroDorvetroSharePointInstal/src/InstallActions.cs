using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Melretro.Dorvetro.SharePoint.Installer.Properties;
namespace Melretro.Dorvetro.SharePoint.Installer
{
	/// <summary>
	/// This class is the entry point for all install actions.
	/// Defines the install actions on the following solutions:
	/// 	- Web Part
	/// 	- Self Service Recovery
	/// 	- PowerShell
	/// </summary>
	public static class InstallActions
	{
		#region Web Part
		public static void UninstallWebPart()
		{
			Helpers.UninstallSolution(Constants.WebPartSolutionId, null, null);
		}
		#endregion

		#region Self Service Recovery

		public static bool DetectSelfServiceRecovery()
		{ 
			var solution = Helpers.GetSolution(Constants.SelfServiceRecoverySolutionId);
			return Helpers.GetSolution(Constants.SelfServiceRecoverySolutionId2013) != null || solution != null;
		}

		/// <summary>
		/// Deploys and installs the Self Service Recovery solution (BrabefenSSRSolution2010.wsp or BrabefenSSRSolution2013.wsp) in the specified site collections, if any.
		/// Additionally, the users document library defined for the Self Service Recovery solution is created in each site collection.
		/// </summary>
		/// <param name="solutionFolder">Folder where the solution file is located</param>
		/// <param name="siteCollectionUrls">Urls of the site collections where the solution to install</param>
		public static void InstallSelfServiceRecovery(string solutionFolder, IList<string> siteCollectionUrls)
		{
			string solutionFilePath;

			if (Helpers.GetFarmBuildVersion().Major < int.Parse(Resources.SP2013_VERSION))
			{
				solutionFilePath = Helpers.GetSolutionFilePath(solutionFolder, Constants.SelfServiceRecoverySolutionFile);
				InstallProccessSelfServiceRecovery(siteCollectionUrls, Constants.SelfServiceRecoverySolutionId, Constants.SelfServiceRecoveryFeatureId, solutionFilePath);
				return;
			}



			if (siteCollectionUrls == null)
			{
				return;
			}

			IList<string> siteCollectionUrls2010;
			IList<string> siteCollectionUrls2013;

			siteCollectionUrls2010 = new List<string>();
			siteCollectionUrls2013 = new List<string>();
			if (siteCollectionUrls.Count > 0)
			{
				foreach (var siteCollectionUrl in siteCollectionUrls)
				{
					using (var site = new SPSite(siteCollectionUrl))
					{
						if (site.CompatibilityLevel == int.Parse(Resources.COMPATIBILITY_LEVEL_SP2010))
						{
							siteCollectionUrls2010.Add(site.Url);
						}
						else
						{
							siteCollectionUrls2013.Add(site.Url);
						}
					}
				}				
			}

			if (siteCollectionUrls2010 != null && siteCollectionUrls2010.Count > 0)
			{
				solutionFilePath = Helpers.GetSolutionFilePath(solutionFolder, Constants.SelfServiceRecoverySolutionFile);
				InstallProccessSelfServiceRecovery(siteCollectionUrls2010, Constants.SelfServiceRecoverySolutionId, Constants.SelfServiceRecoveryFeatureId, solutionFilePath);
			}

			if (siteCollectionUrls2013 != null && siteCollectionUrls2013.Count > 0)
			{
				solutionFilePath = Helpers.GetSolutionFilePath(solutionFolder, Constants.SelfServiceRecoverySolutionFile2013);
				InstallProccessSelfServiceRecovery(siteCollectionUrls2013, Constants.SelfServiceRecoverySolutionId2013, Constants.SelfServiceRecoveryFeatureId2013, solutionFilePath);
			}
			
		}

		private static void InstallProccessSelfServiceRecovery(IList<string> siteCollectionUrls, string selfServiceRecoverySolutionId, string selfServiceRecoveryFeatureId, string solutionFilePath)
		{
			IList<SPWebApplication> targetWebApplications;
			IList<SPSite> targetSiteCollections;
			// defines the deployment scope
			Helpers.GetSolutionTargets(siteCollectionUrls,
				out targetWebApplications, out targetSiteCollections);
			try
			{

			// saves the deployment scope for future references
			Helpers.SaveSiteSetCollectionUrls(selfServiceRecoverySolutionId, siteCollectionUrls);

			// defines the features to automatically activate on solution deployment
			// Currently, only one feature is defined to create the users list in target site collections
			var featureIds = new List<Guid>
			{
				new Guid(selfServiceRecoveryFeatureId)
			};

			// deploy and install the solution
			Helpers.InstallSolution(selfServiceRecoverySolutionId, solutionFilePath,
										targetWebApplications, targetSiteCollections,
										null, featureIds);
			renameSSRList(targetSiteCollections);

			}
			finally
			{
				Helpers.DisposeSiteCollections(targetSiteCollections);
			}
		}

        private static void renameSSRList(IList<SPSite> siteCollections)
        {           
            try
            {
                foreach (SPSite siteCollection in siteCollections)
                {
                    bool ssrListFound = false;
                    foreach (SPList list in siteCollection.RootWeb.Lists)
                    {
                        switch (list.Title)
                        {
                            case Constants.DeprecatedSelfServiceRecoveryUsersListTitle:
                                list.Title = Constants.SelfServiceRecoveryUsersListTitle;
                                ssrListFound = true;
                                break;
                            case Constants.DeprecatedSelfServiceRecoveryUsersListTitle2013:
                                list.Title = Constants.SelfServiceRecoveryUsersListTitle2013;
                                ssrListFound = true;
                                break;
                        }
                        if (ssrListFound)
                        {
                            list.Update();
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                new SPULSTraceListener();
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Installer",
                              TraceSeverity.Medium, EventSeverity.Warning), TraceSeverity.Medium, Constants.SelfServiceRecoveryUserListUpgradeError, new object[] { "CL params" });
            }            
        }

		public static void RepairSelfServiceRecovery(string solutionFolder)
		{
			IList<string> siteCollectionUrls;
			// get the site collections where the solution is deployed
			siteCollectionUrls = Helpers.GetSiteCollectionUrls(Constants.SelfServiceRecoverySolutionId);

            var siteCollectionUrls2013 = Helpers.GetSiteCollectionUrls(Constants.SelfServiceRecoverySolutionId2013);
            if (siteCollectionUrls == null) siteCollectionUrls = new List<string>();
            if (siteCollectionUrls2013 != null)
                foreach (var url in Helpers.GetSiteCollectionUrls(Constants.SelfServiceRecoverySolutionId2013))
                {
                    siteCollectionUrls.Add(url);
                }
            // uninstalls the solution
            UninstallSelfServiceRecovery();

			// reinstall and import data from previous installation. Already deployed site collections are not affected
			InstallSelfServiceRecovery(solutionFolder, siteCollectionUrls);
		}

		public static void UninstallSelfServiceRecovery()
		{
			// uninstall and remove the Self Service Recovery solution from SharePoint
			var featureIds = new List<Guid>
			{
				new Guid(Constants.SelfServiceRecoveryFeatureId)
			};
			Helpers.UninstallSolution(Constants.SelfServiceRecoverySolutionId, null, featureIds);
			
			// Delete the entry in the farm properties containing the site collection URLs
			Helpers.RemoveSiteCollectionUrls(Constants.SelfServiceRecoverySolutionId);

            // uninstall and remove the Self Service Recovery solution for SP2013 from SharePoint             
            var featureIds2013 = new List<Guid>
            {
                new Guid(Constants.SelfServiceRecoveryFeatureId2013)
            };
            Helpers.UninstallSolution(Constants.SelfServiceRecoverySolutionId2013, null, featureIds2013);

            // Delete the entry in the farm properties containing the site collection URLs
            Helpers.RemoveSiteCollectionUrls(Constants.SelfServiceRecoverySolutionId2013);
            

        }

		#endregion

		#region PowerShell Extensions

		public static bool DetectPowerShellExtensions()
		{
			return Helpers.GetSolution(Constants.PowerShellExtensionsSolutionId) != null;
		}

		/// <summary>
		/// Deploys and installs the PowerShell extensions solution (MelretroSPbackupPowerShell.wsp).
		/// </summary>
		/// <param name="solutionFolder">Folder where the solution file is located</param>
		public static void InstallPowerShellExtensions(string solutionFolder)
		{
			var solutionFilePath = Helpers.GetSolutionFilePath(solutionFolder, Constants.PowerShellExtensionsSolutionFile);
			Helpers.InstallSolution(Constants.PowerShellExtensionsSolutionId, solutionFilePath,
											null, null, null, null);
		}

		public static void RepairPowerShellExtensions(string solutionFolder)
		{
			// uninstall the solution
			UninstallPowerShellExtensions();
			// reinstall the solution
			InstallPowerShellExtensions(solutionFolder);
		}

		public static void UninstallPowerShellExtensions()
		{
			// uninstall and remove the Power Shell solution from SharePoint
			Helpers.UninstallSolution(Constants.PowerShellExtensionsSolutionId, null, null);
		}

		#endregion

		#region Helpers

		public static string GetSolutionName(string solutionId)
		{
			var solution = Helpers.GetSolution(solutionId);
			return solution != null ? solution.DisplayName : null;
		}

		#endregion

		#region Props

		public static Dictionary<string, object> GetFarmProperties(IList<string> farmPropertyKeys)
		{
			return Helpers.GetFarmProperties(farmPropertyKeys);
		}


		public static void SaveFarmProperties(IDictionary<string, object> farmProperties)
		{
			Helpers.SaveFarmProperties(farmProperties);
		}

		public static void RemoveFarmProperties(IList<string> farmPropertyKeys)
		{
			Helpers.RemoveFarmProperties(farmPropertyKeys);

		}

		#endregion
	}
}
