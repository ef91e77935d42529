/*
 * Detects German VAT numbers, DE followed by nine digits, only in text containing a VAT keyword.
 * It verifies the ninth digit as a check digit computed from the first eight.
 */
using Brabefen.ContentAnalysis.Utility;
using System.Collections.Generic;
using System.Linq;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class GermanyVatNumber : AlgorithmBase
    {
        #region DataMembers

        private readonly IEnumerable<string> _keywords = new string[] { "value added tax identification number", "tax identification number", "vat", "vat identification number", "vatin" };
        private static readonly IEnumerable<string> _regexCollection = new string[] { @"\b([Dd][Ee]([ ]*\d){9})\b" };

        #endregion

        #region Constructors

        public GermanyVatNumber()
            : base(_regexCollection)
        {
        }

        #endregion

        #region Public methods

        public override IEnumerable<string> FindMatches(string content)
        {
            string tempContent = content.ToLowerInvariant();
            if (IsContain(tempContent, this._keywords))
                return base.FindMatches(tempContent);

            return Enumerable.Empty<string>();
        }

        public override bool Validate(string content)
        {
            // "de" is removed in its lowercase form, which matches because FindMatches has already
            // lowercased the text.
            int[] digits = content.Replace(" ", string.Empty).Replace("de", string.Empty)
                              .Select(c => c.ConvertToInt32() - 48).ToArray();

            // A leading 0 is rejected without computing the check digit.
            if (digits[0] > 0)
            {
                int product = 10;

                // The loop runs over all but the last digit. For example, a first digit of 1 gives
                // sum (1+10)%10 = 1 and product 2, which feeds the next step.
                for (int i = 0; i < digits.Length - 1; i++)
                {
                    int sum = (digits[i] + product) % 10;
                    sum = (sum == 0) ? 10 : sum;
                    product = (2 * sum) % 11;
                }
                // 11 minus the final product, with 10 mapped to 0, must equal the ninth digit.
                var temp = 11 - product;
                return ((temp == 10 ? 0 : temp) == digits[8]);
            }

            return false;
        }

        #endregion
    }
}
