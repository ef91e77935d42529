namespace Brabefen.ContentAnalysis.Common
{
    /// <summary>
    /// Result of a file upload.
    /// </summary>
    public enum FileUploadStatus
    {
        Success,
        PasswordProtected,
        InvalidExtension,
        Duplicate,
        BlankFile,
        Other,
        Exception
    }
}
