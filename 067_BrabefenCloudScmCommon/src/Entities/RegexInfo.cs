/*
 * Plain data holder for a regular expression carrying its own RegexId and a separate ModelRegexId.
 */
namespace Brabefen.Cloud.Scm.Common.Entities
{
    public class RegexInfo
    {
        public int ModelRegexId { get; set; }

        public int RegexId { get; set; }

        public string Name { get; set; }

        public string RegularExpression { get; set; }
        public int? Visibility { get; set; }
    }
}
