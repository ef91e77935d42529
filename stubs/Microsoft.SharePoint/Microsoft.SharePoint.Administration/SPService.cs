// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Administration
{
    /// <summary>A farm service, found by type and name through <see cref="SPServiceCollection.GetValue{T}"/>.</summary>
    public class SPService
    {
        public string Name { get; set; } = string.Empty;
        public SPFarm Farm { get; internal set; }
    }
}
