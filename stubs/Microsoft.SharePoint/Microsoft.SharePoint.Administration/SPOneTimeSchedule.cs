// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>A schedule that runs a job once, at a given time.</summary>
    public class SPOneTimeSchedule : SPSchedule
    {
        public SPOneTimeSchedule(DateTime time) { Time = time; }

        public DateTime Time { get; set; }
    }
}
