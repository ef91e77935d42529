/*
 * Fetches a tenant's search-term counts and splits them into two dashboard lists: the leading
 * entries in the order the data layer returns them, and a second list drawn from the entries that
 * remain.
 */
using System.Collections.Generic;
using System.Linq;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Data;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.BusinessLogic
{
    /// <summary>
    /// Class containing the logic for dashboard
    /// </summary>
    public class DashboardService
    {
        /// <summary>
        /// Method to get a list of search terms with the number of occurrences for each.
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public List<List<SubQuestionsInfo>> GetSearchTermsCount(string tenantId)
        {
            List<SubQuestionsInfo> searchTermResult = new DashboardData().GetSearchTermsCount(tenantId);
            return GetTopLastSearchTerms(searchTermResult);
        }
        ///<summary>
        /// Get the Top & Last search terms.
        ///</summary>
        ///<returns></returns>
        private List<List<SubQuestionsInfo>> GetTopLastSearchTerms(List<SubQuestionsInfo> searchTermResult)
        {
            List<List<SubQuestionsInfo>> searchTermsDetail = new List<List<SubQuestionsInfo>>();
            List<SubQuestionsInfo> topSearchTermList = new List<SubQuestionsInfo>();
            List<SubQuestionsInfo> lastSearchTermList = new List<SubQuestionsInfo>();
            var totalQuestions = searchTermResult.Count;
            // The first list's size comes from the DashboardTopSearchTermCount setting and
            // defaults to 4 when that setting is missing or empty.
            var top = !string.IsNullOrEmpty(SettingHelper.GetSettingValue("DashboardTopSearchTermCount")) ? SettingHelper.GetSettingValue("DashboardTopSearchTermCount").ConvertToInt16() : 4;
            var last = totalQuestions - top;
            // Clamps the second list's size to the range 0 to top: with 10 terms and top 4 it
            // becomes 4, with 5 terms it is 1, and with 3 terms it is 0.
            last = last <= 0 ? 0 : (last > top ? top : last);
            topSearchTermList = searchTermResult.Select(term => term).Take(top).ToList();
            searchTermsDetail.Add(topSearchTermList);
            if (searchTermResult.Count > 0 && topSearchTermList.Count > 0)
            {
                // Removes the first-list entries from the fetched list itself, so they cannot
                // reappear in the second list.
                searchTermResult.RemoveRange(0, topSearchTermList.Count);
            }
            if (last > 0)
            {
                // Takes the lowest counts from the remaining entries, then reverses them so the
                // largest of those comes first.
                lastSearchTermList = searchTermResult.OrderBy(term => term.SearchTermsCount).Take(last).Reverse().ToList();
            }
            searchTermsDetail.Add(lastSearchTermList);
            return searchTermsDetail;
        }
    }
}
