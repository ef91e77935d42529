namespace Brabefen.Cloud.Scm.Utility
{
    /// <summary>
    /// Represents one system setting option.
    /// </summary>
    public struct SystemSettingKey
    {
        #region Public constant setting keys

        /// <summary>
        /// Represents the global SQL Server Queue Capacity (Key Value:GlobalQueueLength)
        /// </summary>
        public const string GlobalQueueLength = "GlobalQueueLength";

        /// <summary>
        /// Represents a value a server must be listed as dead (Key Value:DeadSeverDuration)
        /// </summary>
        public const string DeadServerDuration = "DeadSeverDuration";

        /// <summary>
        /// Represents the application Id for AzureAD (Key Value:AppId)
        /// </summary>
        public const string AppId = "AppId";

        /// <summary>
        /// Represents the client id that is used for AzureAD (Key Value:ClientId)
        /// </summary>
        public const string ClientId = "ClientId";

        /// <summary>
        /// The uri we get the Bearer Token from (Key Value:BrabefenTokenUri)
        /// </summary>
        public const string BrabefenTokenUri = "BrabefenTokenUri";

        /// <summary>
        /// The uri we contact to check licenses (Key Value:LicenseServiceUri)
        /// </summary>  
        public const string LicenseServiceUri = "LicenseServiceUri";

        /// <summary>
        /// The name of Account the user tries to login.[InvariantName] (Key Value:UserName)
        /// </summary>
        public const string UserName = "UserName";

        /// <summary>
        /// The password of Account the user tries to login. [InvariantName] (Key Value:Password)
        /// </summary>
        public const string Password = "Password";

        /// <summary>
        /// The cached licenseDto object (Key Value:LicenseDTO)
        /// </summary>
        public const string LicenseDto = "LicenseDTO";

        /// <summary>
        /// The Analysis Service installation date (Key Value:AnalysisServiceInstallationDate)
        /// </summary>
        public const string AnalysisServiceInstallationDate = "AnalysisServiceInstallationDate";

        /// <summary>
        /// The Dashoard Top Search Term Count (Key Value:DashboardTopSearchTermCount)
        /// </summary>
        public const string DashboardTopSearchTermCount = "DashboardTopSearchTermCount";

        /// <summary>
        /// The amount of days a license goes without requerying from lic server
        /// </summary>
        public const int TrialPeriodDays = 30;

        #endregion

        public const string LegacyLicenseServiceUri = "LegacyLicenseServiceUri";

        public const string LicenseType = "LicenseType";

        public const string MediumRiskScoreStart = "MediumRiskScoreStart";

        public const string MediumRiskScoreEnd = "MediumRiskScoreEnd";
    }
}
