/*
 * Constant key names, a default record limit and the public item-path property name for the
 * OneDrive code.
 */
namespace Brabefen.Cloud.Core.Server.Platform.OneDrive
{
    static class PlatformConstants
    {
        /// <summary>
        /// These are static readonly rather than const, so callers read them at run time instead of
        /// having them compiled in.
        /// </summary>
        internal static readonly string CSOMToken = "CSOMToken";
        internal static readonly string AdminCSOMToken = "AdminCSOMToken";
        internal static readonly string AddAsSiteCollectionAdmin = "AddAsSiteCollectionAdmin";
        internal static readonly string GraphToken = "GraphToken";

        internal static readonly int DefaultRecordsLimit = 100;
    }

    public static class PlatformProperties
    {
        /// <summary>
        /// A fully qualified path for CloudItem-s
        /// </summary>
        public static readonly string ItemPath = "ItemPath";

    }
}
