/*
 * Pairs a regex name with its count of matches.
 */
namespace Brabefen.Cloud.Scm.Common.Entities
{
    public class RegexMatchInfo
    {
       public string RegexName { get; set; }

       public int MatchCount { get; set; }
    }
}
