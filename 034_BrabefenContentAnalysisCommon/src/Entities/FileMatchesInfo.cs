/*
 * Match results for one file against a sub-question, model type or regex, each of which is
 * optional. Matches and MatchPairs are concurrent collections, so several threads can add to them
 * at once.
 */
using System.Collections.Concurrent;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class FileMatchesInfo
    {

        public int FileId { get; set; }
        public int? SubQuestionId { get; set; }
        public int? ModelTypeId { get; set; }
        public int? RegexId { get; set; }
        public ConcurrentBag<string> Matches { get; set; }
        public ConcurrentDictionary<string, double> MatchPairs { get; set; }
        public string FileMatches { get; set; }

    }
}
