/*
 * Summarises a profile with its title, description, thresholds text, tenant, and counts of regexes
 * and questions.
 */
using System.ComponentModel.DataAnnotations;

namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    /// <summary>
    /// Get overall profiles
    /// </summary>
    public class ProfileDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int ProfileId { get; set; }
        /// <summary>
        /// MaxLength caps Title at 100, Description at 20 and TenantId at 250 characters;
        /// Thresholds has no limit.
        /// </summary>
        [MaxLength(100)]
        public string Title { get; set; }

        [MaxLength(20)]
        public string Description { get; set; }

        public string Thresholds { get; set; }

        [MaxLength(250)]
        public string TenantId { get; set; }

        public int RegexCount { get; set; }

        public int QuestionCount { get; set; }
    }
}
