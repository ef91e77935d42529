// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Administration
{
    /// <summary>A named quota of the farm; a new one gets its id when added to the QuotaTemplates.</summary>
    public class SPQuotaTemplate : SPQuota
    {
        public string Name { get; set; }
    }
}
