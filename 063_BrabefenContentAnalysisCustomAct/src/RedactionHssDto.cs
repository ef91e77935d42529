namespace Brabefen.ContentAnalysis.CustomActions
{
    /// <summary>
    /// Contains details about redaction service and HSS required during the installation.
    /// </summary>
    public class RedactionHssDto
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
        /// Gets or sets a value indicating whether this instance is service account.
        /// </summary>
        public string IsServiceAccount { get; set; }

        /// <summary>
        /// Gets or sets the SCM windows account username.
        /// </summary>
        public string ScmUsername { get; set; }

        #region Shared Property
        /// <summary>
        /// Gets or sets the protocol.
        /// </summary>
        public string Protocol { get; set; }

        /// <summary>
        /// Gets or sets the ssl certificate thumbprint.
        /// </summary>
        public string SSLCertificateThumbprint { get; set; }
        #endregion

        /// <summary>
        /// Gets or sets a value indicating whether this instance is hierarchical storage service installed.
        /// </summary>
        public string IsHierarchicalStorageServiceInstalled { get; set; }

        /// <summary>
        /// Gets or sets the SQL administrative username.
        /// </summary>
        public string SqlAdministrativeUsername { get; set; }

        /// <summary>
        /// Gets or sets the hierarchical storage path.
        /// </summary>
        public string HierarchicalStoragePath { get; set; }

        /// <summary>
        /// Gets or sets the hierarchical storage service FQDN.
        /// </summary>
        public string HierarchicalStorageServiceFqdn { get; set; }

        /// <summary>
        /// Gets or sets the hierarchical storage service portnumber.
        /// </summary>
        public string HierarchicalStorageServicePortnumber { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is redaction service installed.
        /// </summary>
        public string IsRedactionServiceInstalled { get; set; }

        /// <summary>
        /// Gets or sets the redaction service FQDN.
        /// </summary>
        public string RedactionServiceFqdn { get; set; }

        /// <summary>
        /// Gets or sets the redaction service port number.
        /// </summary>
        public string RedactionServicePortNumber { get; set; }

    }
}
