namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    /// <summary>
    /// Tag report detail: file counts per severity
    /// </summary>
    public class ReportDetailDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int FilesUploaded { get; set; }
        public int FilesProcessed { get; set; }
        public int None { get; set; }
        public int Mild { get; set; }
        public int Moderate { get; set; }
        public int Severe { get; set; }
        public int RegexCheckMatches { get; set; }
    }
}
