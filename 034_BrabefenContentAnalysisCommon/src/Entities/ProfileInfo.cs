/*
 * Analysis profile: title, description, tenant, counts and thresholds, with its search terms,
 * regexes and tags, plus history and modification details.
 */
using Brabefen.ContentAnalysis.Common.Enumerations;
using System;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class ProfileInfo
    {
        public int ProfileID { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string TenantId { get; set; }
        /// <summary>
        /// SearchTermCount and RegexCount are nullable and are not derived here from the lengths of
        /// the lists.
        /// </summary>
        public int? SearchTermCount { get; set; }
        public int? RegexCount { get; set; }
        /// <summary>
        /// Thresholds is a string while ProfileThresholds maps names to integers, and this class
        /// does not convert between the two.
        /// </summary>
        public string Thresholds { get; set; }
        public Dictionary<string, int> ProfileThresholds { get; set; }
        public List<ProfileSubQuestionInfo> ProfileSearchTerms { get; set; }
        public List<ProfileRegexInfo> ProfileRegex { get; set; }
        public List<TagInfo> ProfileTags { get; set; }
        public int? ProfileHistoryId { get; set; }
        public DateTime? ModifyDate { get; set; }
        /// <summary>
        /// ModificationType and IsNewProfile are nullable, so either one may be unset.
        /// </summary>
        public ProfileModificationType? ModificationType { get; set; }
        public string UserName { get; set; }
        public bool? IsNewProfile { get; set; }
        public int? Visibility { get; set; }
        public string CreatedBy { get; set; }
    }
}
