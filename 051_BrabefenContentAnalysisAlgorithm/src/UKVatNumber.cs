/*
 * Validates a UK VAT number written as GB followed by a GD or HA code with three digits, by nine
 * digits, or by twelve digits. Validate removes whitespace and the GB prefix, then dispatches by
 * length. Five characters go to CheckForGovernmentOrHealthDept, and nine go to RunAlgorithm.
 * Twelve go to RunAlgorithm on their first nine unless the last three are 000.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class UKVatNumber : AlgorithmBase
    {
        private static readonly IEnumerable<string> _regexCollection = new string[]
        {
            @"\b([Gg][Bb]((([Gg][Dd]|[Hh][Aa])\d{3})|((\d{3}[ ]?\d{4}[ ]?\d{2})(?:[ ]?\d{3})?)))\b",
        };

        public UKVatNumber()
            : base(_regexCollection, false)
        {
        }

        public override bool Validate(string content)
        {
            try
            {
                string updatedContent = _regexService.ReplaceValueUsingRegex(content, @"\s+", "").Substring(2);
                //To Check Government department VAT number
                int length = updatedContent.Length;
                if (length == 5)
                {
                    return CheckForGovernmentOrHealthDept(updatedContent);
                }
                if (length == 12)
                {
                    return !updatedContent.EndsWith("000", StringComparison.OrdinalIgnoreCase) && RunAlgorithm(updatedContent.Substring(0, 9));
                }
                if (length == 9)
                {
                    return RunAlgorithm(updatedContent);
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(new Exception($"An error occurred while validating UK VAT Number : {content}", exception));
            }
            return false;
        }

        private bool RunAlgorithm(string updatedContent)
        {
            // Any number starting with 0 is rejected, which also covers all zeros.
            string[] invalidPrefixes = { "00", "01", "02", "03", "04", "05", "06", "07", "08", "09" };
            //Check for zero set
            string prefix = updatedContent.Substring(0, 2);
            if (updatedContent.Equals("000000000", StringComparison.OrdinalIgnoreCase) || invalidPrefixes.Contains(prefix))
            {
                return false;
            }

            //Run the algorithm
            int[] numArr = updatedContent.Substring(0, 7).ToCharArray().Select(x => x - '0').ToArray();

            long sum = 0;
            // Weights 8 down to 2 apply to the first seven digits; the last two digits are then
            // added as a two-digit number.
            int k = 8;
            int j = 0;
            while (k > 1)
            {
                sum += k * numArr[j];
                k--;
                j++;
            }

            sum = sum + updatedContent.Substring(7, 2).ConvertToInt32();

            // Valid when the total is a multiple of 97, or becomes one after adding 55; for
            // example, 123456782 gives a weighted sum of 112, plus 82 makes 194, which is 2 × 97.
            if (sum % 97 == 0 || ((sum + 55) % 97 == 0))
            {
                return true;
            }
            return false;
        }

        private bool CheckForGovernmentOrHealthDept(string updatedContent)
        {
            // GD needs its first digit below 5 and HA needs one above 4, so GD499 and HA500 pass
            // while GD500 fails.
            if ((updatedContent.StartsWith("GD", StringComparison.OrdinalIgnoreCase) && updatedContent[2] - '0' < 5)
                || (updatedContent.StartsWith("HA", StringComparison.OrdinalIgnoreCase) && updatedContent[2] - '0' > 4))
            {
                return true;
            }
            return false;
        }
    }
}
