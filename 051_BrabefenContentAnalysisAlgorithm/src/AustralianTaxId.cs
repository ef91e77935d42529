/*
 * Detects nine-digit numbers, optionally spaced, and accepts those that are not all zeros and
 * whose weighted digit sum is divisible by 11.
 */
using System;
using System.Collections.Generic;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class AustralianTaxId : AlgorithmBase
    {
        private readonly int[] _weight = { 1, 4, 3, 7, 5, 8, 6, 9, 10 };
        private static readonly IEnumerable<string> _regexCollection = new[] { @"\b((?:\d[ ]*?){9})\b" };

        public AustralianTaxId()
            : base(_regexCollection)
        {
        }

        public override bool Validate(string content)
        {
            string contentTemp = content;
            try
            {
                contentTemp = contentTemp.Replace(" ", string.Empty);
                return !IsZeroFormatNumber(contentTemp) && ValidateChecksum(contentTemp);
            }
            catch (Exception ex)
            {
               Logger.Instance.Error(new Exception($"An error occurred while validating Australian Tax ID: {content}. Error: {ex}"));
               return false;
            }
        }

        /// <summary>
        /// Each digit is multiplied by the weight at its position; e.g. 123456782 sums to 233 +
        /// 2·10 = 253 = 11·23, so it passes. More than nine digits overrun the weights and the
        /// exception is caught in Validate.
        /// </summary>
        private bool ValidateChecksum(string replaceContent)
        {
            var checkSum = 0;
            var charArray = replaceContent.ToCharArray();

            for (var i = 0; i < charArray.Length; i++)
            {
                var actualValue = charArray[i] - '0';
                checkSum += actualValue * _weight[i];
            }
            return checkSum % 11 == 0;
        }
    }
}
