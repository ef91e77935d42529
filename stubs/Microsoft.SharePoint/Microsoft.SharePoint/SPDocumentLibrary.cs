// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public class SPDocumentLibrary : SPList
    {
        public SPDocumentLibrary(string title) : base(title) { BaseType = SPBaseType.DocumentLibrary; }

        // Added for the content backup provider.
        /// <summary>Web-relative URL of the library's document template.</summary>
        public string DocumentTemplateUrl { get; set; }
    }
}
