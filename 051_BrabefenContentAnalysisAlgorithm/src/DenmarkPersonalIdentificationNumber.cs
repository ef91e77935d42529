/*
 * Finds ten-digit numbers, optionally split after the sixth digit by a space, dot or dash, in text
 * mentioning a personal-number keyword, and accepts those whose first six digits form a valid
 * ddMMyy date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class DenmarkPersonalIdentificationNumber : AlgorithmBase
    {
        private readonly IReadOnlyList<string> _keyWords = new List<string>
        {
           "personal identification number","cpr","det centrale personregister","personnummer"
        };

       private static readonly IEnumerable<string> _regexCollection = new[] { @"\b((\d{6})[ .-]?(\d{4}))\b" };

        public DenmarkPersonalIdentificationNumber()
            : base(_regexCollection, false)
        {
        }

        public override bool Validate(string content)
        {

            try
            {
                // Separators are removed first, so 311299-1234 becomes 3112991234 and its prefix
                // 311299 parses as 31 December; the last four digits are not checked.
                var replacedContent = _regexService.ReplaceValueUsingRegex(content, "[ .-]", string.Empty);
                DateTime dateResult;
                var cultureInfo = new CultureInfo("en-US");

                // The all-zero value is rejected before the date is tried.
                if (!replacedContent.Equals("0000000000") 
                    && DateTime.TryParseExact(replacedContent.Substring(0, 6), "ddMMyy",
                                      cultureInfo, DateTimeStyles.None, out dateResult))
                    return true;

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception($"An error occurred while validating Denmark Personal Identification Number : {content}",ex));
            }
            
            return false;
        }

        public override IEnumerable<string> FindMatches(string content)
        {
            string lowerCaseContent = content.ToLowerInvariant();
            // Keyword test and regex both run on the lower-cased text.
            return IsContain(lowerCaseContent, _keyWords)
                       ? base.FindMatches(lowerCaseContent)
                       : Enumerable.Empty<string>();
        }
    }
}
