/*
 * Passes sub-question reads, saves and duplicate checks straight to QuestionsData, creating a new
 * instance for each call and returning its result unchanged.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Data;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
    public class QuestionsManager
    {
        public List<SubQuestionsInfo> GetAllSubQuestions()
        {
            QuestionsData questionsData = new QuestionsData();
            return questionsData.GetAllSubQuestionsList();
        }

        public List<SubQuestionsInfo> GetSubQuestions(int subQuestionId)
        {
            QuestionsData questionsData = new QuestionsData();
            return questionsData.GetCorupsSubQuestions(subQuestionId);
        }

        /// <summary>
        /// The boolean comes straight from AddUpdateCorupsSubQuestions, and no validation is done
        /// here.
        /// </summary>
        public bool AddUpdateSubQuestion(SubQuestionsInfo corpusSubQuestion)
        {
            QuestionsData questionsData = new QuestionsData();
            return questionsData.AddUpdateCorupsSubQuestions(corpusSubQuestion);
        }

        /// <summary>
        /// Duplicate detection is left to the data layer here, whereas SearchTermsService compares
        /// titles in memory.
        /// </summary>
        public bool CheckDuplicateSubQuestion(SubQuestionsInfo corpusSubQuestion)
        {
            QuestionsData questionsData = new QuestionsData();
            return questionsData.CheckDuplicateCorupsSubQuestions(corpusSubQuestion);
        }
    }
}
