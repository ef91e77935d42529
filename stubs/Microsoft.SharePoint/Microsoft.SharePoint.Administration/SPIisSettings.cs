// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Administration
{
    /// <summary>The IIS web site of one zone of a web application.</summary>
    public class SPIisSettings
    {
        /// <summary>The web site's root folder.</summary>
        public System.IO.DirectoryInfo Path { get; set; }
    }
}
