/*
 * Checks in memory for duplicate regex names and sub-question titles by exact, case-sensitive
 * match, and saves a tenant regex through SearchTermsData.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Data;
using System;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
    public class SearchTermsService
    {
        public bool CheckDuplicateRegex(string regexTitle, List<ProfileRegexInfo> regexList)
        {
            // The comparison is case-sensitive: "SSN" and "ssn" are not duplicates here.
            return regexList.Exists(delegate (ProfileRegexInfo p) { return p.Name.Equals(regexTitle); });
        }

        public int AddTenantRegex(ProfileRegexInfo regexInfo, string tenantId)
        {
            SearchTermsData data = new SearchTermsData();
            // The returned integer comes directly from the data layer.
            return data.AddTenantRegex(regexInfo.Name, regexInfo.RegularExpression, tenantId, regexInfo.Visibility, regexInfo.CreatedBy);
        }


        public bool CheckDuplicateSubQuestion(string subQuestionTitle, List<SubQuestionsInfo> subQuestionList)
        {
            return subQuestionList.Exists(delegate (SubQuestionsInfo p) { return p.Title.Equals(subQuestionTitle); });
        }
    }
}
