// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Workflow
{
    public class SPWorkflowTemplate
    {
        public System.Guid Id { get; set; }
            public string Name { get; set; }
    }

    /// <summary>The workflow templates available on a web.</summary>
    public class SPWorkflowTemplateCollection : System.Collections.Generic.List<SPWorkflowTemplate>
    {
        /// <summary>The template with this ID, or null.</summary>
        public SPWorkflowTemplate this[System.Guid id] { get { return Find(t => t.Id == id); } }
    }
}
