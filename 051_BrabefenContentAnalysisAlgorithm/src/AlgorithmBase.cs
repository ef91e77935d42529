/*
 * Provides the shared match-then-validate pipeline that the identifier detectors in this namespace
 * build on. FindMatches runs each pattern in RegularExpressions through GetCollection, which
 * passes it with ContentFileId to the RegexService, and keeps the matches whose trimmed text
 * passes the virtual Validate. ReplaceContent walks the same patterns and validated matches but
 * rewrites the text instead of collecting it. Subclasses override Validate with
 * identifier-specific checks, and many override FindMatches to require a keyword first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    /// <summary>
    /// The base class for different data type identification algorithms
    /// Subclass must implement its own method to determine if the matched content is valid for its own data type
    /// </summary>
    public class AlgorithmBase : IAlgorithm
    {
        #region Protected Members
        protected RegexService _regexService;
        #endregion

        #region Constructor
        /// <summary>
        /// Sets the regular expressions used for pattern matching
        /// </summary>
        public AlgorithmBase(IEnumerable<string> regexCollection) : this(regexCollection, true)
        {  }

        /// <summary>
        /// Sets the regular expressions used for pattern matching
        /// </summary>
        public AlgorithmBase(IEnumerable<string> regexCollection, bool isStripSpecialChars)
        {
            RegularExpressions = regexCollection;
            IsStripSpecialChars = isStripSpecialChars;
            RegexMatches = new List<string>();
            _regexService = new RegexService();
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the regular expression that does basic pattern matching without verifying the validity
        /// </summary>
        public IEnumerable<string> RegularExpressions { get; set; }
        public bool IsStripSpecialChars { get; }
        public IList<string> RegexMatches { get; }
        public int? ContentFileId { get; set; }
        #endregion

        #region Method Overrides
        public virtual IEnumerable<string> FindMatches(string content)
        {
            List<string> output = new List<string>();
            foreach (string regex in RegularExpressions)
            {
                MatchCollection matchCollection = GetCollection(content, regex);
                if (matchCollection != null)
                {
                    foreach (Match m in matchCollection)
                    {
                        // Validation sees the trimmed text, but the untrimmed match is what gets
                        // returned, so callers can receive whitespace captured by a pattern.
                        if (Validate(m.Value.Trim()))
                        {
                            output.Add(m.Value);
                        }
                    }
                }
            }

            return output;
        }

        public virtual bool IsContain(string content, IEnumerable<string> keywordList)
        {
            // Uses ordinal, case-sensitive Contains, which is why keyword-gated subclasses
            // lower-case the content first; an empty keyword list yields false.
            return keywordList.Any(w => content.Contains(w));
        }

        public string ReplaceContent(string content, string replaceValue)
        {
            string replaceContent = content;
            foreach (string regex in RegularExpressions)
            {
                // Each pattern is matched against the text as already rewritten by earlier
                // patterns, so values replaced earlier are not found again unless the replacement
                // itself matches.
                MatchCollection matchCollection = GetCollection(replaceContent, regex);
                if (matchCollection != null)
                {
                    foreach (var i in matchCollection)
                    {
                        var matchValue = ((Match)i).Value.Trim();
                        if (this.Validate(matchValue))
                        {
                            // The escaped value is wrapped in word boundaries, so every whole-word
                            // occurrence of that value is replaced, not only the position of this
                            // match.
                            string regexToValidate = "\\b" + Regex.Escape(matchValue) + "\\b";
                            replaceContent = this._regexService.ReplaceValueUsingRegex(replaceContent, regexToValidate, replaceValue);
                        }
                    }
                }
            }

            return replaceContent;
        }

        public virtual bool Validate(string content)
        {
            // Accepts everything, so a subclass that does not override this returns all raw regex
            // matches.
            return true;
        }

        public virtual MatchCollection GetCollection(string content, string regularExpression)
        {
            // Callers treat a null result as no matches.
            return _regexService.GetMatchCollection(content, regularExpression, ContentFileId);
        }

        public virtual bool IsZeroFormatNumber(string content)
        {
            // Also true for an empty string, since All holds over no characters.
            return content.ToCharArray().All(c => c.Equals('0'));
        }
        #endregion
    }
}
