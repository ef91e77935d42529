/*
 * Reports twelve-digit numbers in text containing any of a few identity-card words, rejecting only
 * the all-zero value.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class FranceNationalIdCardNumber : AlgorithmBase
    {
        private readonly IEnumerable<string> _keywords = new List<string>
        {
            "identity","card","national", "cni", "cnis"
        };

        private static readonly IEnumerable<string> _regexCollection = new[] { @"\b(\d{12})\b" };

        public FranceNationalIdCardNumber()
            : base(_regexCollection, false)
        {
        }

        public override IEnumerable<string> FindMatches(string content)
        {
            // Only the keyword test uses lower-cased text; the regex runs on the original, which
            // makes no difference because the pattern holds only digits.
            var lowerCaseContent = content.ToLowerInvariant();
            return IsContain(lowerCaseContent, _keywords)
                       ? base.FindMatches(content)
                       : Enumerable.Empty<string>();
        }

        public override bool Validate(string content)
        {
            return !content.Equals("000000000000");
        }
    }
}
