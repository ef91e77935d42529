/*
 * Box collaboration role names, kept as exact strings such as "Co-Owner" with a hyphen and
 * two-word roles joined by a space, so any comparison must match spelling and case.
 */
namespace Brabefen.Cloud.Core.Server.Platform.Box
{
    internal static class BoxRoleConstants
    {
        internal const string Owner = "Owner";
        internal const string CoOwner = "Co-Owner";
        internal const string Editor = "Editor";
        internal const string ViewerUploder = "Viewer Uploader";
        internal const string PreviewerUploader = "Previewer Uploader";
        internal const string Uploader = "Uploader";
        internal const string Viewer = "Viewer";
        internal const string Previewer = "Previewer";
    }
}
