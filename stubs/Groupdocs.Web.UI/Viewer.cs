// Stands in for GroupDocs viewer's Groupdocs.Web.UI.Viewer: the viewer's storage root and file-list settings.
namespace Groupdocs.Web.UI
{
    public static class Viewer
    {
        public static string RootStoragePath { get; private set; }

        public static bool FileListRequestHandlingEnabled { get; private set; }

        public static void SetRootStoragePath(string path) => RootStoragePath = path;

        public static void EnableFileListRequestHandling(bool enable) => FileListRequestHandlingEnabled = enable;
    }
}
