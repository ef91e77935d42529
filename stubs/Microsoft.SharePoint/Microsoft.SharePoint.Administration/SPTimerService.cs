// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The farm's timer service: holds the job definitions; nothing runs them here.</summary>
    public class SPTimerService : SPService
    {
        public SPTimerService() { JobDefinitions = new List<SPJobDefinition>(); }

        public List<SPJobDefinition> JobDefinitions { get; private set; }
    }
}
