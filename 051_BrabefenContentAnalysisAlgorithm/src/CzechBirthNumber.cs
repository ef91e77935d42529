/*
 * Finds six digits, an optional slash and three or four more digits, only in text mentioning a
 * birth-number keyword, and validates them by plausible month and day plus an 11-divisibility rule
 * for ten-digit forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class CzechBirthNumber : AlgorithmBase
    {
        private readonly IEnumerable<string> _keywords = new List<string> { "birth number", "rodní číslo" };
        private static readonly IEnumerable<string> _regexCollection = new[] { @"\b(\d{6}[/]?\d{3,4})\b" };

        public CzechBirthNumber()
            : base(_regexCollection, false)
        {
        }

        public override IEnumerable<string> FindMatches(string content)
        {
            // Keywords are checked against lower-cased text, but the regex runs on the original
            // content.
            return IsContain(content.ToLowerInvariant(), _keywords)
                       ? base.FindMatches(content)
                       : Enumerable.Empty<string>();
        }

        public override bool Validate(string content)
        {
            try
            {

                var replaceContent = content.Replace("/", string.Empty);
                if (IsZeroFormatNumber(replaceContent))
                    return false;
                
                // Each character is mapped through ConvertToInt32 offset by '0'; positions 2–3 are
                // read as the month and 4–5 as the day.
                var replaceContentArray = replaceContent.ToCharArray().Select(c => c.ConvertToInt32() - '0').ToArray();

                if (!IsValidMonths(replaceContentArray) || !IsValidDays(replaceContentArray))
                    return false;

                // Nine-digit forms pass without a checksum. Ten-digit forms pass when divisible by
                // 11, or when the remainder is 1 and the last digit is 0; e.g. 7801011230 leaves
                // remainder 1 and ends in 0, so it passes.
                return replaceContent.Length == 9
                           ? true
                           : replaceContent.ConvertToInt64()%11 == 0
                                 ? true
                                 : replaceContent.ConvertToInt64()%11 == 1 ? replaceContentArray[9].Equals(0) : false;

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception($"An error occurred while parsing the Czech Birth Number : {content}", ex));
            }

            return false;
        }

        private bool IsValidMonths(int[] digitArray)
        {
            var month = digitArray[2] * 10 + digitArray[3];
            // Accepts months 1 to 12 and 51 to 62.
            return month >= 1 && month <= 12 || month >= 51 && month <= 50 + 12;
        }

        private bool IsValidDays(int[] digitArray)
        {
            var day = digitArray[4] * 10 + digitArray[5];
            return day >= 1 && day <= 31;
        }
    }
}
