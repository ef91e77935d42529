/*
 * Checks a ten-digit number, optionally grouped 3-3-4 with space, dot or hyphen, against a
 * modulus-11 check digit once separators are removed; all zeros and any exception yield false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class UKNhsNumber : AlgorithmBase
    {
        private static readonly IEnumerable<string> _regexCollection = new string[]
        {
            @"\b((\d{3})[ .-]?(\d{3})[ .-]?(\d{4}))\b",
        };

        public UKNhsNumber()
            : base(_regexCollection, false)
        {
        }

        public override bool Validate(string content)
        {
            try
            {
                string updatedContent = _regexService.ReplaceValueUsingRegex(content, "[ .-]", string.Empty);
                if (updatedContent.Equals("0000000000"))
                {
                    return false;
                }

                int[] numSet = updatedContent.ToCharArray().Select(x => x - '0').ToArray();

                long sum = 0;
                int k = 10;
                int j = 0;
                // Weights 10 down to 2 apply to the first nine digits; index 9 holds the check
                // digit.
                while (k > 1)
                {
                    sum += k * numSet[j];
                    k--;
                    j++;
                }
                // A remainder of 0 gives 11, which maps to 0; a remainder of 1 gives 10, which no
                // digit equals. For example, 9434765919 sums to 299, which leaves remainder 2 and
                // check digit 9, matching the last digit.
                int checkDigit = 11 - ((sum % 11).ConvertToInt32());

                if (checkDigit == 11)
                {
                    checkDigit = 0;
                }

                if (checkDigit == numSet[9])
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(new Exception($"An error occurred while validating UK NHS Number : {content}",exception));
            }
            return false;
        }
    }
}
