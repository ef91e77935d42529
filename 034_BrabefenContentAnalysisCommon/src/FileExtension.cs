namespace Brabefen.ContentAnalysis.Common
{
    /// <summary>
    /// Supported file extensions.
    /// </summary>
    public enum FileExtension
    {
        docx,
        doc,
        xls,
        xlsx,
        pdf
    }
}
