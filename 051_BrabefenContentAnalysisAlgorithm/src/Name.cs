/*
 * Extracts capitalised word sequences as candidate names. It first removes possessive 's and
 * apostrophes, then deletes the greeting words hello and hi from each match, so "Hi John Smith"
 * yields "John Smith".
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System;

namespace Brabefen.ContentAnalysis.Algorithms
{
    /// <summary>
    /// Identifies the Name by the starting with each word position in upper-case regex
    /// </summary>
    public class Name : AlgorithmBase
    {
        #region DataMembers

        private readonly IEnumerable<string> _keywords = new string[] { "hello", "hi" };
        /// <summary>
        /// A capitalised word of at least two letters followed by whitespace, then one or more
        /// capitalised words; a single capitalised word never matches.
        /// </summary>
        private static readonly IEnumerable<string> _regexCollection = new string[] { @"\b([A-Z][A-Za-z]+\s+)([A-Z][A-Za-z]*\s*)+\b" };

        #endregion

        #region Constructors

        public Name()
            : base(_regexCollection, false)
        {
        }

        #endregion

        #region Public Methods

        public override IEnumerable<string> FindMatches(string content)
        {
            // Turns "John's Book" into "John Book" so the possessive does not break the run of
            // capitalised words. Any apostrophes left are then dropped entirely.
            string formattedContent = _regexService.ReplaceValueUsingRegex(content, "\\b's \\b", " ");
            formattedContent = formattedContent.Replace("'",string.Empty);
            IEnumerable<string> matches = base.FindMatches(formattedContent);
            string regex = this.GenerateKeywordRegex();
            // With no keyword pattern, the matches are returned unchanged.
            if (string.IsNullOrWhiteSpace(regex)) return matches;

            List<string> formattedMatches = new List<string>();

            foreach (string match in matches)
            {
                string formattedValue = this._regexService.ReplaceValueUsingRegex(match, regex, string.Empty);
                formattedMatches.Add(formattedValue.Trim());
            }

            return formattedMatches;
        }

        #endregion Public Methods

        #region Private Methods

        private string GenerateKeywordRegex()
        {
            if (!this._keywords.Any()) return string.Empty;

            StringBuilder sb = new StringBuilder();

            foreach (string keyword in this._keywords)
            {
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    if (sb.Length > 0)
                        sb.Append("|");

                    sb.Append(string.Format(@"\b{0}\b", keyword));
                }
            }

            // Produces \b(?i)(\bhello\b|\bhi\b)\s*\b; the inline (?i) makes keyword removal
            // case-insensitive, and \s* also removes the space after the greeting.
            return string.Format(@"\b(?i)({0})\s*\b", sb.ToString());
        }

        #endregion Private Methods
    }
}
