/*
 * Holds SharePoint permission level names as internal string constants, two of which contain a
 * space.
 */
namespace Brabefen.Cloud.Core.Server.Platform.SharePoint.Common
{
    /// <summary>
    /// Constants class containing permission level names.
    /// </summary>
    internal static class SharePointRoleConstants
    {
        internal const string FullControl = "Full Control";
        internal const string Design = "Design";
        internal const string Edit = "Edit";
        internal const string Contribute = "Contribute";
        internal const string Read = "Read";
        internal const string ViewOnly = "View Only";

    }
}
