/*
 * A regex attached to a profile: its ID, name and pattern, with an optional visibility and its
 * creator.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class ProfileRegexInfo
    {
        public int RegexId { get; set; }
        public string Name { get; set; }
        public string RegularExpression { get; set; }
        public int? Visibility { get; set; }
        public string CreatedBy { get; set; }
    }
}
