// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration.Backup
{
    public class SPBackupRestoreHistoryList : List<SPBackupRestoreHistoryObject>
    {
    }

    public class SPBackupRestoreHistoryObject
    {
        public System.Guid SelfId { get; set; }
        public string TopComponent { get; set; }
    }
}
