/*
 * Tally per title and answerer of the items analyzed, split into presence detected and presence
 * not detected.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class CorpusStatisticInfo
    {
        public string Title { get; set; }

        public string AnswerBy { get; set; }

        public int TotalAnalyzed { get; set; }

        public int PresenceDetected { get; set; }

        public int PresenceNotDetected { get; set; }
    }
}
