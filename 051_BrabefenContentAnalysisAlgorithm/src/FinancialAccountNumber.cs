/*
 * Reports runs of 4 to 17 digits standing alone between whitespace or the pattern's anchors, only
 * when the text mentions a bank, checking, savings or debit account keyword.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class FinancialAccountNumber : AlgorithmBase
    {
        private readonly IEnumerable<string> _keywords = new List<string>
        {
            "checking account number","checking account", "checking acct number", 
            "checking acct", "checking acct no", "checking account no", 
            "bank account number", "bank account", "bank acct number", 
            "bank acct", "bank acct no", "bank account no", 
            "savings account number", "savings account", "savings acct number", 
            "savings acct", "savings acct no", "savings account no",
            "debit account number", "debit account", "debit acct number", 
            "debit acct", "debit acct no", "debit account no"
        };
        /// <summary>
        /// Matches include the bordering whitespace and a trailing period followed by whitespace,
        /// so returned values are not bare digits.
        /// </summary>
        private static readonly IEnumerable<string> _regexCollection = new[] { @"(^|\s)(\d{4,17})($|\s|\.\s)" };

        public FinancialAccountNumber()
            : base(_regexCollection)
        {
        }

        public override IEnumerable<string> FindMatches(string content)
        {
            string lowerCaseContent = content.ToLowerInvariant();
            return IsContain(lowerCaseContent, _keywords)
                       ? base.FindMatches(content)
                       : Enumerable.Empty<string>();
        }

        public override bool Validate(string content)
        {
           // Receives the trimmed match, which may still end with the period; e.g.
           // 12345678901234567. is 18 characters and fails.
           return content.Length >= 4 && content.Length <= 17;
        }
    }
}
