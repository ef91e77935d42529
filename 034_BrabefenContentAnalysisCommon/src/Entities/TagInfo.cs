/*
 * Has an integer Operator and a list of SubQuestionsInfo search terms; ProfileInfo holds these in
 * ProfileTags.
 */
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    /// <summary>
    /// Info class representing a Tag.
    /// </summary>
    public class TagInfo
    {
        public int TagId { get; set; }

        public string TagName { get; set; }

        public int Operator { get; set; }

        public string Tenant { get; set; }

        public List<SubQuestionsInfo> SearchTerms { get; set; }
    }
}
