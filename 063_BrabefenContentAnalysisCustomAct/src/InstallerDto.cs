using System.Xml.Serialization;

namespace Brabefen.ContentAnalysis.CustomActions
{
    [XmlRoot("Installer")]
    public class InstallerDto
    {
        /// <summary>
        /// Gets or sets the common properties.
        /// </summary>
        public CommonPropertiesDto CommonProperties { get; set; }

        /// <summary>
        /// Gets or sets the SCM components.
        /// </summary>
        public ScmComponentsDto ScmComponents { get; set; }

        /// <summary>
        /// Gets or sets the analysis service.
        /// </summary>
        public AnalysisServiceDto AnalysisService { get; set; }

        /// <summary>
        /// Gets or sets the redaction hss.
        /// </summary>
        public RedactionHssDto RedactionHSS { get; set; }
    }
}
