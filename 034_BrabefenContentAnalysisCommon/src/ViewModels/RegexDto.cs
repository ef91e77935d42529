using Brabefen.ContentAnalysis.Common.Entities;

namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    /// <summary>
    /// Get all regex, Post Create new Regex
    /// </summary>
    public class RegexDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int RegexId { get; set; }

        public string Name { get; set; }

        public string RegularExpression { get; set; }

        public int? Visibility { get; set; }
    }
}
