using System.Collections.Generic;
using Brabefen.Cloud.Scm.Data;
using Brabefen.Cloud.Scm.Common.Entities;

namespace Brabefen.Cloud.Scm.BusinessLogic
{
    /// <summary>
    /// Class containing the logic for Question Manager
    /// </summary>
    public class QuestionsManager
    {
        /// <summary>
        /// Method to get a list of sub question for the tenant.
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public List<SubQuestionsInfo> GetTenantSubQuestions(string tenantId)
        {
            var tenantData = new QuestionsData();
            return tenantData.GetTenantSubQuestionsList(tenantId);
        }

        /// <summary>
        /// Method to update search term in tblSubQuestions.
        /// </summary>
        /// <param name="subQuestionInfo"></param>
        public bool UpdateSearchTerm(SubQuestionsInfo subQuestionInfo)
        {
            var questionsData = new QuestionsData();
            return questionsData.UpdateSearchTerm(subQuestionInfo);
        }
    }
}
