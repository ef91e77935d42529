/*
 * Holds fixed strings and the folder paths the custom actions use. The product folder comes from
 * the BrabefenPath appSetting, or C:\Brabefen when that setting is absent. The PowerShell script
 * folders are joined under that folder's Deployment Scripts subfolder, and the input file path is
 * joined under a ScmInstaller folder in the current user's application data. Each path property is
 * evaluated on every read rather than stored.
 */
using System;

namespace Brabefen.ContentAnalysis.CustomActions
{
    public static class Constants
    {
        #region Constant Members
        public const string Mode = "ScmOnPrem";
        public const string DeploymentScripts = "Deployment Scripts";
        public const string DefaultCertificateValue = "---Select---";

        #endregion

        #region Properties
        /// <summary>The product folder: appSetting BrabefenPath, else C:\Brabefen.</summary>
        public static string BrabefenPath => System.Configuration.ConfigurationManager.AppSettings["BrabefenPath"] ?? @"C:\Brabefen";

        public static string ScmPowerShell => Utility.JoinPath(BrabefenPath, DeploymentScripts, "ContentAnalysis");

        public static string CorePowerShell => Utility.JoinPath(BrabefenPath, DeploymentScripts, "Core");

        public static string CaAdminPowerShell => Utility.JoinPath(BrabefenPath, DeploymentScripts, "CAAdmin");

        public static string RedactionServicePowerShell => Utility.JoinPath(BrabefenPath, DeploymentScripts, "RedactionService");

        public static string HierarchicalStorageServicePowerShell => Utility.JoinPath(BrabefenPath, DeploymentScripts, "HierarchicalStorageService");

        public static string AppDataFolder => Utility.JoinPath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScmInstaller");

        public static string InstallerInputFile => Utility.JoinPath(AppDataFolder, "installer.xml");

        /// <summary>
        /// Returns the same text as DefaultCertificateValue; the certificate list uses it as the
        /// placeholder's thumbprint.
        /// </summary>
        public static string GetDefaultCertificateValue => DefaultCertificateValue;
        #endregion
    }
}
