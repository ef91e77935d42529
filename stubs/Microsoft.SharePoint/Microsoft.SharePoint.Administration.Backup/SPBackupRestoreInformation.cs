// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration.Backup
{
    public class SPBackupRestoreInformation
    {
        public int CurrentProgress { get; set; }
        public string Location { get; set; }
        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>();
        public void SetParameter(string name, object value) { Parameters[name] = value; }
    }
}
