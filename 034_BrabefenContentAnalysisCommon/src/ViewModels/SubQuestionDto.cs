namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    /// <summary>
    /// Sub question (search term) of a tag
    /// </summary>
    public class SubQuestionDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int SubQuestionId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int? Visibility { get; set; }
    }
}
