using Brabefen.Permissions;
using Brabefen.SharePoint.Adapters.DB;

namespace Brabefen.SharePoint.Adapters.UnattachedDb
{
    /// <summary>
    /// The database adapter (105) over a content database that no farm has attached (a mounted backup):
    /// it reads like DBAdapter and remembers the web application the restored content goes to.
    /// </summary>
    [AdapterShortName("UnattachedDb")]
    public class UnattachedDbAdapter : DBAdapter
    {
        public UnattachedDbAdapter()
        {
        }

        public UnattachedDbAdapter(string server, string database, string serverRelativeUrl, Credentials credentials)
            : base(server, database, serverRelativeUrl, credentials)
        {
        }

        /// <summary>The target web application's path for the restore ("" when not set).</summary>
        public string TargetWebApplication { get; set; }
    }
}
