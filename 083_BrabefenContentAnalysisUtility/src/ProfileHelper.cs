/*
 * Applies per-user visibility rules to profiles, search terms and regexes. The Filter methods keep
 * only the items a user may see, and the Apply…Suffix methods mark owner-only items for display by
 * appending " (Private)" to their name or title in place. TruncatePrivateKeyWord strips that
 * marker from a title again. The IsDuplicate methods check a name against the other items of a
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;

namespace Brabefen.ContentAnalysis.Utility
{
    public static partial class ProfileHelper
    {
        /// <summary>
        /// An item is kept when it has no visibility set, was created by this user (case-sensitive
        /// match), or is visible to all users; an owner-only profile created by another user, for
        /// example, is dropped.
        /// </summary>
        public static List<ProfileInfo> FilterProfileData(List<ProfileInfo> data, string username)
        {
            return data.Where(p => (p.Visibility == null || (p.CreatedBy.Equals(username) || p.Visibility == (int)ProfileVisibility.AllUsers))).ToList();
        }
        public static List<SubQuestionsInfo> FilterSearchTerms(List<SubQuestionsInfo> data, string userName)
        {
            return data.Where(searchTerm => (searchTerm.Visibility == null || (searchTerm.CreatedBy.Equals(userName) || searchTerm.Visibility == (int)ProfileVisibility.AllUsers))).ToList();
        }
        /// <summary>
        /// Changes the titles of the list's own objects and returns the same list; each call
        /// appends again, so applying it twice to "Sales" gives "Sales (Private) (Private)".
        /// </summary>
        public static List<ProfileInfo> ApplyProfileSuffix(List<ProfileInfo> data)
        {
            data.Where(p => p.Visibility == (int)ProfileVisibility.OwnerOnly).ToList().ForEach(x => x.Title += " (Private)");
            return data;
        }
        public static List<ProfileRegexInfo> FilterRegexs(List<ProfileRegexInfo> data, string userName)
        {
            return data.Where(regex => (regex.Visibility == null || (regex.CreatedBy.Equals(userName) || regex.Visibility == (int)ProfileVisibility.AllUsers))).ToList();
        }
        public static List<ProfileRegexInfo> ApplyRegexSuffix(List<ProfileRegexInfo> profileRegex)
        {
            profileRegex.Where(x => x.Visibility == (int)ProfileVisibility.OwnerOnly).ToList().ForEach(s => s.Name += " (Private)");
            return profileRegex;
        }
        public static List<ProfileSubQuestionInfo> ApplySearchTermsSuffix(List<ProfileSubQuestionInfo> profileSearchTerms)
        {
            profileSearchTerms.Where(x => x.Visibility == (int)ProfileVisibility.OwnerOnly).ToList().ForEach(s => s.Title += " (Private)");
            return profileSearchTerms;
        }
        /// <summary>
        /// Removes the marker only when the title ends with it, ignoring case, and the visibility
        /// is owner-only; "Sales (Private)" with owner-only visibility becomes "Sales", while the
        /// same title with any other visibility is returned unchanged.
        /// </summary>
        public static string TruncatePrivateKeyWord(string title, int? visibility)
        {
            var privateKeyWord = "(Private)";
            var titleVal = title;

            if (title.EndsWith(privateKeyWord, StringComparison.OrdinalIgnoreCase) && visibility == (int)ProfileVisibility.OwnerOnly)
            {
                var lastIndex = title.LastIndexOf(privateKeyWord, StringComparison.OrdinalIgnoreCase);
                titleVal = title.Remove(lastIndex, privateKeyWord.Length).Trim();
            }

            return titleVal;
        }
        /// <summary>
        /// The item's own id is excluded, so saving an item under its unchanged name is not counted
        /// as a duplicate; names are compared exactly and case-sensitively.
        /// </summary>
        public static bool IsDuplicateRegex(List<ProfileRegexInfo> data, int regexId, string title)
        {
            return data.Any(x => x.RegexId != regexId && x.Name == title);
        }
        public static bool IsDuplicateSearchTerm(List<SubQuestionsInfo> data, int subQuestionId, string title)
        {
            return data.Any(x => x.SubQuestionID != subQuestionId && x.Title == title);
        }
        public static List<RegexInfo> ApplyModelRegexSuffix(List<RegexInfo> modelRegex)
        {
            modelRegex.Where(x => x.Visibility == (int)ProfileVisibility.OwnerOnly).ToList().ForEach(s => s.Name += " (Private)");
            return modelRegex;
        }
        public static List<SubQuestionsInfo> ApplyTenantSearchTermsSuffix(List<SubQuestionsInfo> tenantSearchTerms)
        {
            tenantSearchTerms.Where(x => x.Visibility == (int)ProfileVisibility.OwnerOnly).ToList().ForEach(s => s.Title += " (Private)");
            return tenantSearchTerms;
        }
    }
}
