/*
 * Turns an incoming corpus item answer dto into the CorpusItemAnswersInfo entity by copying
 * ItemId, SubQuestionId, ItemAnswer and AnswerBy. The dto's AnswerDate is not read. Because this
 * is an extension method, a null dto throws on the first property read.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.ViewModels;

namespace Brabefen.ContentAnalysis.Common.Mapper
{
    /// <summary>
    /// Corpus items answers mapper
    /// </summary>
    public static class CorpusItemAnswersMapper
    {
        /// <summary>
        /// To convert dto to models
        /// </summary>
        public static CorpusItemAnswersInfo ConvertToInfo(this CorpusItemAnswersDto dto)
        {
            return new CorpusItemAnswersInfo()
            {
                ItemId = dto.ItemId,
                SubQuestionId = dto.SubQuestionId,
                ItemAnswer = dto.ItemAnswer,
                AnswerBy = dto.AnswerBy
            };
        }
    }
}
