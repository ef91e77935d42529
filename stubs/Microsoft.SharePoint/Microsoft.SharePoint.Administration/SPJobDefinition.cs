// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Administration
{
    /// <summary>A timer job definition, registered in the local farm's timer service.</summary>
    public class SPJobDefinition
    {
        public string Title { get; set; }

        /// <summary>Removes the definition from the local farm's timer service.</summary>
        public void Delete()
        {
            if (SPFarm.Local != null) SPFarm.Local.TimerService.JobDefinitions.Remove(this);
        }
    }
}
