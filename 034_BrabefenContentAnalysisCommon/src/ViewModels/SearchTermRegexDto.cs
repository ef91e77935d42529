
/*
 * Lists a search term or regex entry under one key, with its title, description and a type given
 * as text.
 */
namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    /// <summary>
    /// Get all Regex and Questions
    /// </summary>
    public class SearchTermRegexDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int SearchTermRegexId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string SearchTermRegexType { get; set; }
    }
}
