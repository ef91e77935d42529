using Brabefen.Cloud.Scm.Data;
using Brabefen.Cloud.Scm.Common.Entities;
using System;

namespace Brabefen.Cloud.Scm.BusinessLogic
{
    /// <summary>
    /// Class containing the logic for Regex Manager
    /// </summary>
    public class RegexService
    {
        /// <summary>
        /// Deletes particular regex
        /// </summary>
        /// <param name="regexId">regex id</param>
        /// <returns>Boolean</returns>
        public bool DeleteRegex(int regexId)
        {
            RegexData regexData = new RegexData();
            return regexData.DeleteRegex(regexId);
        }

        /// <summary>
        /// Checks is particular regex belong to any profile or not.
        /// </summary>
        /// <param name="regexId">regex id</param>
        /// <returns>Boolean</returns>
        public bool IsProfileRegex(int regexId)
        {
            RegexData regexData = new RegexData();
            return regexData.IsRegexAssociatedWithProfile(regexId);
        }

        /// <summary>
        /// This method updates the expression
        /// </summary>
        /// <param name="regexInfo">details of regex info</param>
        public bool UpdateRegex(ProfileRegexInfo regexInfo)
        {
            RegexData regexData = new RegexData();
            return regexData.UpdateRegex(regexInfo);
        }
    }
}
