namespace Brabefen.Cloud.Core.Server.Platform.Google
{
    /// <summary>The content type of a file extension (".txt"), from the framework's MIME map.</summary>
    public static class MimeTypeProvider
    {
        public static string GetMimeType(string extension)
        {
            return System.Web.MimeMapping.GetMimeMapping("file" + extension);
        }
    }
}
