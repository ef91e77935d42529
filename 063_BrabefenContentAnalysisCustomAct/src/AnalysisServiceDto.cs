using System.Security.Cryptography.X509Certificates;

namespace Brabefen.ContentAnalysis.CustomActions
{
    /// <summary>
    /// Contains details about analysis service required during the installation.
    /// </summary>
    public class AnalysisServiceDto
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
    }
}
