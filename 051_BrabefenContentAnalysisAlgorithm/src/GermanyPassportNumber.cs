/*
 * Finds German passport numbers only in text that contains a passport-related keyword. It then
 * accepts every candidate except strings made only of zeros.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class GermanyPassportNumber : AlgorithmBase
    {
        #region DataMembers

        private readonly IEnumerable<string> _keywords = new string[] { "reisepass", "reisepasse", "reisepassnummer", "passport", "passports", "geburtsdatum", "ausstellungsdatum", "ausstellungsort", "no-reisepass", "nr-reisepass", "reisepass-nr", "bnationalit.t" };
        /// <summary>
        /// Nine or ten characters from digits and the letters c, f-h, j-n, p, r, t and v-z, each
        /// optionally followed by a space, dot or hyphen. The pattern is lowercase only because
        /// FindMatches lowercases the text first.
        /// </summary>
        private static readonly IEnumerable<string> _regexCollection = new string[] { @"\b(([0-9cf-hj-nprtv-z][ .-]?){9}[0-9cf-hj-nprtv-z]?)\b" };

        #endregion

        #region Constructors

        public GermanyPassportNumber()
            : base(_regexCollection, isStripSpecialChars: false)
        {
        }

        #endregion

        #region Public Methods

        public override IEnumerable<string> FindMatches(string content)
        {
            string tempContent = content.ToLowerInvariant();
            if (IsContain(tempContent, this._keywords))
                return base.FindMatches(tempContent);

            return Enumerable.Empty<string>();
        }

        public override bool Validate(string content)
        {
            string temp = _regexService.ReplaceValueUsingRegex(content, @"[ .-]", string.Empty);
            // Once separators are removed, every candidate passes except 000000000 and 0000000000.
            if (!(temp.Equals("000000000") || temp.Equals("0000000000")))
                return true;

            return false;
        }

        #endregion
    }
}
