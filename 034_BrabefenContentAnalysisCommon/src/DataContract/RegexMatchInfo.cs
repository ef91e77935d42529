/*
 * Pairs a named regular expression with the number of times it matched.
 */
namespace Brabefen.ContentAnalysis.Common.DataContract
{
    public class RegexMatchInfo
    {
        public string RegexName { get; set; }
        public int MatchCount { get; set; }
    }
}
