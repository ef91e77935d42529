// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Administration
{
    /// <summary>A server of the farm.</summary>
    public class SPServer
    {
        public SPServer(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
