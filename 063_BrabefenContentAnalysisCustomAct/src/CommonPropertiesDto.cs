namespace Brabefen.ContentAnalysis.CustomActions
{
    /// <summary>
    /// Contains Common Properties details for inputs during the installation
    /// </summary>
    public class CommonPropertiesDto
    {
        /// <summary>
        /// Gets or sets the name of the SQL server.
        /// </summary>
        public string SqlServerName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is SQL integrated authentication.
        /// </summary>
        public string IsSqlIntegratedAuthentication { get; set; }

        /// <summary>
        /// Gets or sets the SQL administrative username.
        /// </summary>
        public string SqlAdministrativeUsername { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is service account.
        /// </summary>
        public string IsServiceAccount { get; set; }

        /// <summary>
        /// Gets or sets the SCM windows account username.
        /// </summary>
        public string ScmUsername { get; set; }

        /// <summary>
        /// Gets or sets the protocol.
        /// </summary>
        public string Protocol { get; set; }

        /// <summary>
        /// Gets or sets the ssl certificate thumbprint.
        /// </summary>
        public string SSLCertificateThumbprint { get; set; }
    }
}
