
namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    /// <summary>
    /// Get all items based on profile, Post profile
    /// </summary>
    public class CorpusDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int ItemId { get; set; }

        public int SourceId { get; set; }

        public string ItemText { get; set; }
    }
}
