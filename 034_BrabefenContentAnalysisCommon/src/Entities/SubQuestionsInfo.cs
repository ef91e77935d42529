/*
 * Sub-question with a title, description, optional visibility, creator, linked RegexId and tenant;
 * TagInfo lists these as search terms.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class SubQuestionsInfo
    {
        public int SubQuestionID { get; set; }
        public string Title { get; set; }
        public string SubQuestionDesc { get; set; }
        public int? Visibility { get; set; }
        public string CreatedBy { get; set; }
        public int RegexId { get; set; }
        public string TenantId { get; set; }
    }
}
