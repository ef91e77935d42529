using System;
using System.Linq;

namespace Brabefen.Cloud.Core.Server.Platform.OneDrive
{
    /// <summary>
    /// Permission constants used to map from SharePoint permissions to Brabefen permissions
    /// </summary>
    public static class SharePointPermissionConstants
    {
        /// <summary>
        /// Boolean property indicating that a site item has unique permissions
        /// </summary>
        public const string HAS_UNIQUE_PERMISSIONS = "HasUniquePermissions";
    }
}
