using System.Collections.Generic;
using Brabefen.Cloud.Scm.Data;
using Brabefen.Cloud.Scm.Common.Entities;

namespace Brabefen.Cloud.Scm.BusinessLogic
{
    /// <summary>
    /// Class containing the logic for Search Term Manager
    /// </summary>
    public class SearchTermsService
    {
        /// <summary>
        /// Returns the search term summary.
        /// </summary>
        /// <param name="tenantId">tenant id</param>
        /// <param name="searchTerm">search term id</param>
        /// <param name="userName">logged in user</param>
        /// <returns></returns>
        public SearchTermsInfo GetSearchTermsSummary(string tenantId, int searchTerm, string userName)
        {
            SearchTermsData searchTermsData = new SearchTermsData();
            return searchTermsData.GetSearchTermsSummary(tenantId, searchTerm, userName);
        }

        /// <summary>
        /// This function returns the set of matching regexes details for a file, which containing the respective search term.
        /// </summary>
        /// <param name="fileId">file id</param>
        /// <param name="tenantId">tenant id</param>
        /// <returns></returns>
        public List<RegexMatchInfo> GetSearchTermsRegexDetail(int fileId, string tenantId)
        {
            SearchTermsData searchTermsData = new SearchTermsData();
            return searchTermsData.GetSearchTermsRegexDetail(fileId, tenantId);
        }

        /// <summary>
        /// Returns the content type details for the passed fileId.
        /// </summary>
        /// <param name="fileId">file id</param>
        /// <param name="tenantId">tenant id</param>
        /// <returns>List of content type</returns>
        public List<string> GetFileContentTypes(int fileId, string tenantId)
        {
            SearchTermsData searchTermsData = new SearchTermsData();
            return searchTermsData.GetFileContentTypes(fileId, tenantId);
        }

        /// <summary>
        /// Returns set of file details for the for passed search term, skip and top records count.
        /// </summary>
        /// <param name="tenantId">tenant id</param>
        /// <param name="searchTerm">search term id</param>
        /// <param name="userName">logged in user</param>
        /// <param name="skipRecords">number of records to skip</param>
        /// <param name="topRecords">number of records</param>        
        /// <returns>List of FileResult</returns>
        public List<FileResult> GetSearchTerms(string tenantId, int searchTerm, string userName, int skipRecords, int topRecords)
        {
            SearchTermsData searchTermsData = new SearchTermsData();
            return searchTermsData.GetSearchTerms(tenantId, searchTerm, userName, skipRecords, topRecords);
        }

        /// <summary>
        /// This method returns number of files to show for paging on search term
        /// </summary>
        /// <param name="tenantId">tenant id</param>
        /// <param name="searchTerm">search term</param>
        /// <param name="userName">user name</param>
        /// <returns></returns>
        public int GetSearchTermsFilesCountForPaging(string tenantId, string searchTerm, string userName)
        {
            SearchTermsData searchTermsData = new SearchTermsData();
            return searchTermsData.GetSearchTermsFilesCountForPaging(tenantId, searchTerm, userName);
        }

        /// <summary>
        /// This function check is there is any regex with same title
        /// </summary>
        /// <param name="regexTitle">regex title</param>
        /// <param name="regexList">supplied regex list</param>
        /// <returns>boolean expression</returns>
        public bool CheckDuplicateRegex(string regexTitle, List<ProfileRegexInfo> regexList)
        {
            return regexList.Exists(p => (p.Name.Equals(regexTitle)));
        }

        /// <summary>
        /// This method will insert new regex for current tenant.
        /// </summary>
        /// <param name="regexInfo">regex info</param>
        /// <param name="tenantId">tenant id</param>
        /// <returns>int</returns>
        public int AddTenantRegex(ProfileRegexInfo regexInfo, string tenantId)
        {
            SearchTermsData searchTermsData= new SearchTermsData();
            return searchTermsData.AddTenantRegex(regexInfo.Name, regexInfo.RegularExpression, tenantId, regexInfo.Visibility, regexInfo.CreatedBy);
        }

        /// <summary>
        /// This function check is there is any Search Term with same title.
        /// </summary>
        /// <param name="subQuestionTitle">Search Term title</param>
        /// <param name="subQuestionList">supplied sub question list</param>
        /// <returns>boolean expression</returns>
        public bool CheckDuplicateSubQuestion(string subQuestionTitle, List<SubQuestionsInfo> subQuestionList)
        {
            return subQuestionList.Exists(p => (p.Title.Equals(subQuestionTitle)));
        }

        /// <summary>
        /// This method will insert new Search Term for current tenant.
        /// </summary>
        /// <param name="subQuestionInfo">sub question info</param>
        /// <param name="tenantId">tenant id</param>
        /// <returns>int</returns>
        public int AddTenantSearchTerm(SubQuestionsInfo subQuestionInfo, string tenantId)
        {
            QuestionsData questionsData = new QuestionsData();
            return questionsData.AddTenantSubQuestions(subQuestionInfo, tenantId);
        }

        /// <summary>
        /// Deletes particular search term
        /// </summary>
        /// <param name="subQuestionId">sub question id</param>
        /// <returns>Boolean</returns>
        public bool DeleteSearchTerm(int subQuestionId)
        {
            SearchTermsData searchTermsData = new SearchTermsData();
            return searchTermsData.DeleteSearchTerm(subQuestionId);
        }

        /// <summary>
        /// Checks is particular search term belong to any profile or not.
        /// </summary>
        /// <param name="subQuestionId">sub question id</param>
        /// <returns>Boolean</returns>
        public bool IsProfileSearchTerm(int subQuestionId)
        {
            SearchTermsData searchTermsData = new SearchTermsData();
            return searchTermsData.IsProfileSearchTerm(subQuestionId);
        }
    }
}
