namespace Brabefen.ContentAnalysis.CustomActions
{
    /// <summary>
    /// Contains details about SCM components required during the installation.
    /// </summary>
    public class ScmComponentsDto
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
        /// Gets or sets the path of working storage.
        /// </summary>
        public string WorkingStoragePath { get; set; }

        /// <summary>
        /// Gets or sets the protocol.
        /// </summary>
        public string Protocol { get; set; }

        /// <summary>
        /// Gets or sets the portal FQDN.
        /// </summary>
        public string PortalFqdn { get; set; }

        /// <summary>
        /// Gets or sets the port number.
        /// </summary>
        public string PortalPortNumber { get; set; }

        /// <summary>
        /// Gets or sets the result service FQDN.
        /// </summary>
        public string ResultServiceFqdn { get; set; }

        /// <summary>
        /// Gets or sets the result service port number.
        /// </summary>
        public string ResultServicePortNumber { get; set; }

        /// <summary>
        /// Gets or sets the file submit service FQDN.
        /// </summary>
        public string FileSubmitServiceFqdn { get; set; }

        /// <summary>
        /// Gets or sets the file submit service port number.
        /// </summary>
        public string FileSubmitServicePortNumber { get; set; }

        /// <summary>
        /// Gets or sets the ssl certificate thumbprint.
        /// </summary>
        public string SSLCertificateThumbprint { get; set; }
    }
}
