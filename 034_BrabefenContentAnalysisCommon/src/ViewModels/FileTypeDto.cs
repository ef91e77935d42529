namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    public class FileTypeDto
    {
        /// <summary>
        /// Get File types
        /// </summary>
        public string FileType { get; set; }

        public string Extension { get; set; }
    }
}
