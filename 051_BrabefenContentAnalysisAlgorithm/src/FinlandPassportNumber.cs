/*
 * Finds two letters followed by seven digits, each optionally followed by a space, dot or dash, in
 * text containing the word passport, and rejects those whose digits are all zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.ContentAnalysis.Utility;


namespace Brabefen.ContentAnalysis.Algorithms
{
    public class FinlandPassportNumber : AlgorithmBase
    {
        private readonly IEnumerable<string> _keywords = new List<string> { "passport" };
        private static readonly IEnumerable<string> _regexCollection = new[] { @"\b([A-Za-z][ .-]?){2}(\d[ .-]?){7}\b" };

        public FinlandPassportNumber()
            : base(_regexCollection, false)
        {
        }

        public override IEnumerable<string> FindMatches(string content)
        {
            var lowerCaseContent = content.ToLowerInvariant();
            return IsContain(lowerCaseContent, _keywords)
                       ? base.FindMatches(content)
                       : Enumerable.Empty<string>();
        }

        public override bool Validate(string content)
        {
            var replacedValue = _regexService.ReplaceValueUsingRegex(content, "[ .-]", string.Empty);
            // After separators are stripped the first two characters are the letters, so
            // Substring(2) is the digit part.
            return !replacedValue.Substring(2).Equals("0000000");
        }
    }
}
