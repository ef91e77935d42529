/*
 * Carries one answer to a sub-question for a corpus item, keyed by SubQuestionId, with who
 * answered and when.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    public class CorpusItemAnswersDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int SubQuestionId { get; set; }
        public int ItemId { get; set; }
        public int ItemAnswer { get; set; }
        public string AnswerBy { get; set; }
        public DateTime AnswerDate { get; set; }
    }
}
