/*
 * Tally of words submitted and found, with a concurrent bag so WordInfo results can be added from
 * several threads.
 */
using System.Collections.Concurrent;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class WordToVectorInfo
    {
        public int WordsSubmitted { get; set; }
        public int WordsFound { get; set; }
        public ConcurrentBag<WordInfo> WordVectors { get; set; }
    }
}
