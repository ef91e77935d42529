/*
 * Validates a UK National Insurance number: two letters, three pairs of digits and an optional A-D
 * suffix, with optional space, dot or hyphen separators. Validate strips the separators and
 * upper-cases the text. It then rejects any listed two-letter prefix. Finally, each of the first
 * two letters must be in its own allowed set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class UKNationalInsuranceNumber : AlgorithmBase
    {
        private static readonly IEnumerable<string> _regexCollection = new string[]
        {
            @"\b(([A-Za-z]){2}([ .-]?\d{2}){3}([ .-]?[A-Da-d])?)\b",
        };

        /// <summary>
        /// Prefixes rejected outright, compared against the start of the cleaned string.
        /// </summary>
        private readonly string[] _notAllowed = new string[] { "GB", "BG", "NK", "KN", "TN", "NT", "ZZ" };
        private readonly char[] _firstAllowedChar = new char[] { 'A', 'B', 'C', 'E', 'G', 'H', 'J', 'K', 'L', 'M', 'N', 'O', 'P', 'R', 'S', 'T', 'W', 'X', 'Y', 'Z' };
        /// <summary>
        /// Same as the first set but without O, so O may open the number but never appear as its
        /// second letter.
        /// </summary>
        private readonly char[] _secondAllowedChar = new char[] { 'A', 'B', 'C', 'E', 'G', 'H', 'J', 'K', 'L', 'M', 'N', 'P', 'R', 'S', 'T', 'W', 'X', 'Y', 'Z' };
        public UKNationalInsuranceNumber()
            : base(_regexCollection, false)
        {
        }

        public override bool Validate(string content)
        {
            try
            {
                string updatedContent = _regexService.ReplaceValueUsingRegex(content, "[ .-]", string.Empty).ToUpperInvariant();

                if (IsContainNotAllowedChars(updatedContent))
                {
                    return false;
                }
                // For example, AB123456C passes both sets, while AO123456C fails on its second
                // letter.
                return (_firstAllowedChar.Contains(updatedContent[0]) && _secondAllowedChar.Contains(updatedContent[1]));
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(new Exception($"An error occurred while validating UK National Insurance Number :{content}",exception));
            }
            return false;
        }

        private bool IsContainNotAllowedChars(string content)
        {
            foreach (string str in _notAllowed)
            {
                if (content.StartsWith(str, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
