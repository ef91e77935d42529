// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Administration
{
    /// <summary>A service running on one server of the farm.</summary>
    public class SPServiceInstance : SPPersistedObject
    {
        public bool Hidden { get; set; }

        /// <summary>The server it runs on (set when it is added to the server's ServiceInstances).</summary>
        public SPServer Server { get; internal set; }
    }
}
