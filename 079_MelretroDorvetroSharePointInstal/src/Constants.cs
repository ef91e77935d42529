/*
 * Holds the fixed identifiers the installer works with: solution package file names and GUID
 * strings, feature ids, current and deprecated users-list titles, and format strings for farm
 * property keys kept per solution. The 2010 and 2013 Self Service Recovery sets mirror each other.
 */
namespace Melretro.Dorvetro.SharePoint.Installer
{
	public static class Constants
	{
		public const string WebPartSolutionId = "aba57810-100d-434b-ab56-2c34f2cc04c3";

		#region Self Service Recovery
		
		public const string SelfServiceRecoverySolutionFile = "BrabefenSSRSolution2010.wsp";
		public const string SelfServiceRecoverySolutionId = "ee120370-3ba5-4a20-80c8-09b77f660ebf";
		public const string SelfServiceRecoveryFeatureId = "ab15b0c9-3ce5-4b02-a099-cfd028f3c2ef";
		public const string SelfServiceRecoveryUsersListTitle = "Brabefen SharePoint Backup Self-Service Recovery Users";

        /// <summary>
        /// Pairs with the current title so a users list still carrying the old title can be found
        /// and renamed.
        /// </summary>
        public const string DeprecatedSelfServiceRecoveryUsersListTitle = "Melretro SharePoint Backup Self-Service Recovery Users";

        /// <summary>
        /// The 2013 set is chosen over the 2010 set by farm version or site compatibility level.
        /// </summary>
        public const string SelfServiceRecoverySolutionFile2013 = "BrabefenSSRSolution2013.wsp";
        public const string SelfServiceRecoverySolutionId2013 = "9f220e9a-5c5d-4c90-b0bb-3def63f7971a";
        public const string SelfServiceRecoveryFeatureId2013 = "cd299ab3-21b8-44b4-9b6f-bb6b8da10388";
        public const string SelfServiceRecoveryUsersListTitle2013 = "Brabefen SharePoint Backup Self-Service Recovery Users 2013";
        public const string DeprecatedSelfServiceRecoveryUsersListTitle2013 = "Melretro SharePoint Backup Self-Service Recovery Users 2013";
        #endregion

        #region PowerShell Extensions

        public const string PowerShellExtensionsSolutionFile = "MelretroSPbackupPowerShell.wsp";
		public const string PowerShellExtensionsSolutionId = "191390e4-943b-454b-a408-f89aa6cbf9cc";

		#endregion

		#region Farm Properties

		/// <summary>
		/// When {0} is filled with a solution id such as "abc", the derived keys become
		/// "MelretroSPbackup_Solution_abc_SiteCollectionUrls" and
		/// "MelretroSPbackup_Solution_abc_Version".
		/// </summary>
		public const string FarmPropertyBaseFormat = "MelretroSPbackup_Solution_{0}_";
		public const string SiteCollectionUrlsFormat = FarmPropertyBaseFormat + "SiteCollectionUrls";
		public const string SolutionVersionFormat = FarmPropertyBaseFormat + "Version";
		#endregion

		public const string SelfServiceRecoveryUserListUpgradeError = "A problem occurred renaming the Self Service Recovery users list.\n{0}";
	}
}
