/*
 * Recognises 15-digit French social security numbers: the pattern finds fifteen digits with
 * optional spaces, and Validate turns a candidate into a digit array and runs it through a chain
 * of field checks, each reading fixed slots of that array. Every check reads slots up to 14, so
 * the input must hold exactly fifteen digits. Any exception on the way, such as one thrown by a
 * shorter input, is logged and reported as false.
 */
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public class FranceSsnNumber : AlgorithmBase
    {
        #region DataMembers

        /// <summary>
        /// Fifteen digits, each optionally followed by spaces taken lazily. The word boundaries
        /// stop a match inside a longer unbroken digit run, so sixteen consecutive digits give no
        /// match.
        /// </summary>
        private static readonly IEnumerable<string> _regexCollection = new string[] { @"\b((?:\d[ ]*?){15})\b" };

        #endregion

        #region Constructors

        public FranceSsnNumber()
            : base(_regexCollection)
        {
        }

        #endregion

        #region Public Methods

        public override bool Validate(string content)
        {
            string str = content;
            try
            {
                str = str.Replace(" ", string.Empty);
                // Each remaining character becomes one slot, mapped through ConvertToInt32 minus
                // 48; the later checks read slots 0 to 14 by position.
                var digitArray = str.ToCharArray().Select(c => c.ConvertToInt32() - 48).ToArray();
                return IsValidFrenchSSN(digitArray);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(new Exception(string.Format("An error occurred while validating France SSN Number: {0}. Error: {1}", str, ex)));
                return false;
            }
        }

        #endregion

        #region Private Methods

        private bool IsValidFrenchSSN(int[] digitArray)
        {
            // Slot 0 must be one of 1, 2, 3, 4, 7 or 8, and the control key must agree, before any
            // date or place field is looked at.
            if (!IsContainGenderDigit(digitArray) || !IsValidControlLKey(digitArray))
                return false;

            if (!IsBirthMonthInRange(digitArray))
                return false;

            // The place field passes when slots 5-7 read 970 to 989 or slots 5-6 read 01-19 or
            // 21-99. For example, 20 followed by any digit fails both tests.
            if (!IsBirthOverseasInRange(digitArray) && !IsBirthDepartmentInRange(digitArray))
                return false;

            if (!IsBirthCodeInRange(digitArray))
                return false;

            if (!IsBirthCountryInRange(digitArray))
                return false;

            return true;
        }

        private bool IsContainGenderDigit(int[] digits)
        {
            return (new[] { 1, 2, 3, 4, 7, 8 }).Contains(digits[0]);
        }

        private bool IsBirthMonthInRange(int[] digits)
        {
            // Slots 3-4 are joined as text and parsed, e.g. digits 0 and 7 give "07" and then 7.
            int birthMonth = (digits[3] + string.Empty + digits[4]).ConvertToInt32();

            var birthMonhtArray = new[] { 20, 62, 63 };
            if ((birthMonth >= 1 && birthMonth <= 12) || birthMonhtArray.Contains(birthMonth))
                return true;
            else
                return false;
        }

        private bool IsBirthDepartmentInRange(int[] digits)
        {
            int birthDepartment = (digits[5] + string.Empty + digits[6]).ConvertToInt32();
            if ((birthDepartment >= 1 && birthDepartment <= 19) || birthDepartment >= 21 && birthDepartment <= 99)
                return true;
            else
                return false;
        }

        private bool IsBirthOverseasInRange(int[] digits)
        {
            int birthOverseas = (digits[5] + string.Empty + digits[6] + string.Empty + digits[7]).ConvertToInt32();
            if (birthOverseas >= 970 && birthOverseas <= 989)
                return true;
            else
                return false;
        }

        private bool IsBirthCodeInRange(int[] digits)
        {
            // Slots 7-9 must lie in 1..990, so 000 and 991-999 are rejected; the overseas test
            // also reads slot 7.
            int birthCode = (digits[7] + string.Empty + digits[8] + string.Empty + digits[9]).ConvertToInt32();
            if (birthCode >= 1 && birthCode <= 990)
                return true;
            else
                return false;
        }

        private bool IsBirthCountryInRange(int[] digits)
        {
            int birthCountry = (digits[10] + string.Empty + digits[11] + string.Empty + digits[12]).ConvertToInt32();
            if (birthCountry >= 1 && birthCountry <= 999)
                return true;
            else
                return false;
        }

        private bool IsValidControlLKey(int[] digits)
        {
            int controlLKey = (digits[13] + string.Empty + digits[14]).ConvertToInt32();
            // The first 13 digits are parsed as one Int64, which has room for any 13-digit value.
            var firstFifteenDigit = string.Join("", digits.Take(13)).ConvertToInt64();

            // The key is 97 minus the remainder, so it runs from 1 to 97; e.g. a remainder of 5
            // requires slots 13-14 to read 92.
            int generatedLKey = (int)(97 - (firstFifteenDigit % 97));
            return (controlLKey == generatedLKey);
        }

        #endregion
    }
}
