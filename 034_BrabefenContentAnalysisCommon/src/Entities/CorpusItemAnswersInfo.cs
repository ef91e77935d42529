/*
 * An answer to a sub-question for a corpus item, with who answered and when, plus an analyzed
 * count and a ranking.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class CorpusItemAnswersInfo
    {
        public int SubQuestionId { get; set; }
        public int ItemId { get; set; }
        public int ItemAnswer { get; set; }
        public string AnswerBy { get; set; }
        public DateTime AnswerDate { get; set; }
        public int AnalyzedCount { get; set; }
        public int Ranking { get; set; }
    }
}
