/*
 * Recognizes 11-digit runs, optionally broken by spaces or dashes, and accepts them when the first
 * digit is 2 to 6 and a weighted checksum of the first eight digits equals the ninth digit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class AustralianMedicareId : AlgorithmBase
    {
        private readonly int[] _weight = { 1, 3, 7, 9, 1, 3, 7, 9 };
        private static readonly IEnumerable<string> _regexCollection = new[] { @"\b((?:\d[ -]*?){11})\b" };

        public AustralianMedicareId()
            : base(_regexCollection)
        {
        }

        public override bool Validate(string content)
        {
            string contentTemp = content;
            try
            {
                contentTemp = contentTemp.Replace(" ", string.Empty).Replace("-", string.Empty);
                int checkSum = 0;
                // After separators are removed only the first nine digits take part; the last two
                // are never examined.
                char[] charArray = contentTemp.ToCharArray().Take(1).ToArray();
                char[] charArrayWithoutCheckDigit = contentTemp.ToCharArray().Take(8).ToArray();
                char[] checkDigitArray = contentTemp.ToCharArray().Skip(8).Take(1).ToArray();
                var firstValue = charArray[0] - '0';
                var checkDigit = checkDigitArray[0] - '0';

                if (firstValue < 2 || firstValue > 6)
                { return false; }

                for (var i = 0; i < charArrayWithoutCheckDigit.Length; i++)
                {
                    var actualValue = charArrayWithoutCheckDigit[i] - '0';
                    checkSum += actualValue * _weight[i];
                }
                // Example: 21234567012 gives 2·1+1·3+2·7+3·9+4·1+5·3+6·7+7·9 = 170, and 170 mod 10
                // = 0 equals the ninth digit 0, so it passes.
                return checkSum % 10 == checkDigit;

            }
            catch (Exception ex)
            {
                // Index errors from input shorter than nine digits end up here and yield false.
                Logger.Instance.Error(new Exception($"An error occurred while validating Australian Medicare ID: {contentTemp}. Error: {ex}"));
                return false;
            }
        }
    }
}
