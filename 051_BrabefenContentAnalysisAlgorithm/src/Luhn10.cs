/*
 * Finds 13- to 16-digit numbers with optional spaces or hyphens. It accepts those whose Luhn
 * checksum is a multiple of 10.
 */
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class Luhn10 : AlgorithmBase
    {
        #region DataMembers

        private static readonly IEnumerable<string> _regexCollection = new string[] { @"\b((?:\d[ -]*?){16})\b|\b((?:\d[ -]*?){15})\b|\b((?:\d[ -]*?){14})\b|\b((?:\d[ -]*?){13})\b" };

        /// <summary>
        /// Adding _deltas[d] to d gives the digit sum of 2*d; e.g. 7 + (-2) = 5, which is 1 + 4 for
        /// 14.
        /// </summary>
        private readonly int[] _deltas = { 0, 1, 2, 3, 4, -4, -3, -2, -1, 0 };

        #endregion

        #region Constructors

        public Luhn10()
            : base(_regexCollection)
        {
        }

        /// <summary>
        /// Lets a caller reuse the checksum with its own patterns.
        /// </summary>
        public Luhn10(IEnumerable<string> regexCollection) : base(regexCollection)
        {
        }

        #endregion

        #region Public Methods

        public override bool Validate(string content)
        {
            string temp = content;
            try
            {
                temp = temp.Replace(" ", string.Empty).Replace("-", string.Empty);

                int sum = 0;
                var digitArray = temp.ToCharArray();

                for (var i = digitArray.Length - 1; i > -1; i--)
                {
                    // A non-digit character gives a value outside 0-9; on a doubled position the
                    // _deltas lookup then throws, and the catch returns false.
                    int digit = digitArray[i] - '0';
                    sum += digit;
                    // i - Length is -1 for the last digit and even for every second digit
                    // leftward, so doubling starts with the second digit from the right.
                    if ((i - digitArray.Length) % 2 == 0)
                    {
                        sum += _deltas[digit];
                    }
                }

                return (sum % 10 == 0);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception(string.Format("An error occurred while validating Luhn10 Number: {0}. Error: {1}", temp, ex)));
                return false;
            }
        }

        #endregion
    }
}
