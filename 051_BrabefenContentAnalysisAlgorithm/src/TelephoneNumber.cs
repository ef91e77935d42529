/*
 * Detects telephone numbers only in text that mentions a phone keyword. FindMatches lower-cases
 * the text and checks it against the keyword list with IsContain. It then turns parentheses and
 * hyphens into spaces, collapses whitespace and passes the text to the base regex matching.
 * Validate then rejects numbers that IsZeroFormatNumber flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class TelephoneNumber : AlgorithmBase
    {
        /// <summary>
        /// Allows an optional 1, +1 or + prefix, an optional area part and two or three groups of
        /// two to four digits separated by spaces or dots, bounded by non-digits or the text edges.
        /// </summary>
        private static readonly IEnumerable<string> _regexCollection = new string[]
        {
            @"(?<=\D|^)(1[ \+]{0,3}|\+1[ \+]{0,3}|\+1|\+)?((\+?1 [2-9][0-9]{1,2})|
              (\+?[2-8][0-9][0-9])|(\+?[1-9][0-9])|(\+?[17])|([2-9][2-9])|
              ([ \.]{0,3}[0-9]{2,4}))?([ \.][0-9])?([ \.]{0,3}[0-9]{2,4}){2,3}(?=\D|$)"
        };

        /// <summary>
        /// Compared against lower-cased content, so entries must be lower case.
        /// </summary>
        private readonly IEnumerable<string> _keywords = new string[]
        {
            "telephone number",
            "phone number",
            "phone",
            "telephone",
            "telephone nombre",
            "telefono",
            "telefono numero",
            "telefon",
            "telefon nummer",
            "mobile number",
            "cell number"
        };

        public TelephoneNumber()
            : base(_regexCollection, false)
        {
        }

        public override IEnumerable<string> FindMatches(string content)
        {
            // Without a keyword no matching runs and an empty sequence is returned.
            if (IsContain(content.ToLowerInvariant(), _keywords))
            {
                string updatedContent = UpdateContent(content);
                return base.FindMatches(updatedContent);
            }
            return Enumerable.Empty<string>();
        }

        public override bool Validate(string content)
        {
            try
            {
                return !IsZeroFormatNumber(content);
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(new Exception($"An error occurred while validating the Telephone Number : {content}",exception));
            }
            return false;
        }

        private string UpdateContent(string content)
        {
            try
            {
                // Parentheses and hyphens become spaces, and runs of whitespace then shrink to one
                // space, so forms like (555)-123 reach the regex with single-space separators.
                string parenthesisRemovedStr = _regexService.ReplaceValueUsingRegex(content, @"(\(|\)|\-)", " ");
                return _regexService.ReplaceValueUsingRegex(parenthesisRemovedStr, @"\s+", " ");
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(new Exception($"An error occurred while pre processing Telephone Number : {content}",exception));
                // On failure the unchanged content is matched instead.
                return content;
            }
        }
    }


}
