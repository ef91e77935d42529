/*
 * Carries a tag with its name, integer operator, tenant and the sub-questions it groups as search
 * terms. TagMapper converts it to and from TagInfo and keeps a null SearchTerms list null.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    /// <summary>
    /// Get tag
    /// Post tag (create new tag)
    /// </summary>
    public class TagDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int TagId { get; set; }

        public string TagName { get; set; }

        public int Operator { get; set; }

        public string Tenant { get; set; }

        public List<SubQuestionDto> SearchTerms { get; set; }
    }
}
