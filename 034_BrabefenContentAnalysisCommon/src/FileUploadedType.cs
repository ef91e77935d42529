namespace Brabefen.ContentAnalysis.Common
{
    /// <summary>
    /// Kind of item that was uploaded.
    /// </summary>
    public enum FileUploadedType
    {
        File,
        Folder,
        DocumentLibrary
    }
}
