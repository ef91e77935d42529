/*
 * Finds either two letters followed by 2 to 8 digits or nine plain digits, only when an
 * identity-card keyword appears, and rejects values whose numeric part is all zeros.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class CzechNationalIdentityCardNumber : AlgorithmBase
    {
        private readonly IEnumerable<string> _keywords = new List<string> { "czech national identity card", "občanský průka" };
        private static readonly IEnumerable<string> _regexCollection = new[] { @"\b(([a-z]{2}\d{2,8})|\d{9})\b" };

        public CzechNationalIdentityCardNumber()
            : base(_regexCollection, false)
        {
        }

        public override IEnumerable<string> FindMatches(string content)
        {
            var lowerCaseContent = content.ToLowerInvariant();
            // Both the keyword test and the regex use lower-cased text, so the letter prefix
            // matches in lower case and matches come back lower-cased.
            return IsContain(lowerCaseContent, _keywords)
                       ? base.FindMatches(lowerCaseContent)
                       : Enumerable.Empty<string>();
        }

        public override bool Validate(string content)
        {
            try
            {
                // In the letter form the first two characters are the letters, so Substring(2)
                // leaves only the digits.
                return content.All(char.IsDigit) ? !IsZeroFormatNumber(content) : !IsZeroFormatNumber(content.Substring(2));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception($"An error occurred while parsing the Czech National Identity Card Number : {content}", ex));
            }

            return false;
        }
    }
}
